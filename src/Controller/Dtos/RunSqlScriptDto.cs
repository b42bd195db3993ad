using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Runs a SQL script file into the store; ScriptStatus tells whether it ran.
    /// </summary>
    public class RunSqlScriptDto : DataTransferObject
    {
        public string ScriptFileToRun { get; set; }

        public bool ScriptStatus { get; set; }
    }
}
