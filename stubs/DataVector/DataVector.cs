// Stand-in for the spectral-data library's data vector: replacement written for this project.
using System;
using System.Xml.Serialization;
using DataVectorInterfaces;

namespace DataContainers
{
    /// <summary>
    /// The concrete data vector, kept as XML text (root element DataVector, see VectorAxis for the axes).
    /// </summary>
    public class DataVector : IDataVector
    {
        public string Title { get; set; }

        public DateTime Time { get; set; }

        public VectorAxis XAxis { get; set; } = new VectorAxis();

        public VectorAxis YAxis { get; set; } = new VectorAxis();

        [XmlArrayItem("Line")]
        public string[] ResultLines { get; set; } = new string[0];

        IVectorAxis IDataVector.XAxis { get { return XAxis; } }

        IVectorAxis IDataVector.YAxis { get { return YAxis; } }
    }
}
