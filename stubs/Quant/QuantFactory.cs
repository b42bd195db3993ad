// Stand-in for the chemometric engine's method factory: replacement written for this project.
using QuantInterfaces;

namespace Quant
{
    public class QuantFactory : IQuantFactory
    {
        public IQuantMethod CreateMethod(QuantMethodEnum method)
        {
            return new TQAnalystMethod();
        }
    }
}
