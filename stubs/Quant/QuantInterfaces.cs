// Stand-in for the chemometric engine's interfaces: replacement written for this project.

namespace QuantInterfaces
{
    public enum QuantMethodEnum
    {
        TQAnalyst
    }

    /// <summary>A quantification method created by the engine's factory.</summary>
    public interface IQuantMethod
    {
    }

    public interface IQuantFactory
    {
        IQuantMethod CreateMethod(QuantMethodEnum method);
    }
}
