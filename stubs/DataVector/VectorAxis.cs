// Stand-in for the spectral-data library's vector axis: replacement written for this project.
using System.Xml.Serialization;
using DataVectorInterfaces;

namespace DataContainers
{
    /// <summary>
    /// An axis of a data vector; in XML its unit text and its values (separated by spaces) are attributes.
    /// </summary>
    public class VectorAxis : IVectorAxis
    {
        [XmlAttribute]
        public string AxisUnitTextLong { get; set; }

        [XmlAttribute]
        public double[] Data { get; set; } = new double[0];

        public void GetData(out double[] data)
        {
            data = Data;
        }
    }
}
