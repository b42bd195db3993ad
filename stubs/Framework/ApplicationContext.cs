// Stand-in for the host framework's application context: replacement written for this project.
using System.Collections.Generic;
using CommandInterfaces;
using DTOProcessor;

namespace Framework
{
    /// <summary>
    /// The host's app context: named shared objects and the running application's name.
    /// </summary>
    public class ApplicationContext : IAppContext
    {
        public ApplicationContext()
        {
            AppObjectList = new Dictionary<string, object>();
        }

        public IDictionary<string, object> AppObjectList { get; private set; }

        /// <summary>
        /// The bus keeps the name, so everyone reading DtoProcessorSingleton sees it.
        /// </summary>
        public string ApplicationName
        {
            get { return DtoProcessorSingleton.Instance.ApplicationName; }
            set { DtoProcessorSingleton.Instance.ApplicationName = value; }
        }
    }
}
