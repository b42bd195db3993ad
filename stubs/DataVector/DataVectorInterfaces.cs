// Stand-in for the spectral-data library's interfaces: replacement written for this project.
using System;

namespace DataVectorInterfaces
{
    /// <summary>
    /// A measured spectrum: its title and time, an x axis (e.g. wavelength) and a y axis (e.g. absorbance) of
    /// equal length, and the result text lines (wavelength calibration, quant results) it carries.
    /// </summary>
    public interface IDataVector
    {
        string Title { get; set; }

        DateTime Time { get; }

        IVectorAxis XAxis { get; }

        IVectorAxis YAxis { get; }

        string[] ResultLines { get; }
    }

    /// <summary>One axis of a data vector: its values and the long text of its unit.</summary>
    public interface IVectorAxis
    {
        string AxisUnitTextLong { get; }

        void GetData(out double[] data);
    }
}
