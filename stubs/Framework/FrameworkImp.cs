// Stand-in for the host framework: replacement written for this project.
using DTOProcessor;
using QuantInterfaces;

namespace Framework
{
    /// <summary>
    /// The framework a plug-in reaches through its app context: its bus and the chemometric engine.
    /// It registers itself in its app context under "Framework".
    /// </summary>
    public class FrameworkImp
    {
        private readonly IDtoProcessor _dtoProcessor;

        public FrameworkImp()
        {
            _dtoProcessor = new DtoProcessorImp();
            QuantFactory = new Quant.QuantFactory();
            AppContext = new ApplicationContext();
            AppContext.AppObjectList["Framework"] = this;
        }

        public ApplicationContext AppContext { get; private set; }

        public IQuantFactory QuantFactory { get; private set; }

        public IDtoProcessor GetDtoProcessor()
        {
            return _dtoProcessor;
        }
    }
}
