using System.Text.Json.Nodes;

namespace AIQA
{
    public class DebuggerModule
    {
        public bool IsValid { get; private set; } = false;

        public string Id { get; private set; } = "";
        public string Name { get; private set; } = "";
        public string Path { get; private set; } = "";

        public DebuggerModule(JsonObject evt)
        {
            ModuleJson = evt;
			var evtjob = (((JsonObject)evt["body"])["module"]) as JsonObject;
			if (evtjob != null)
			{
				IsValid = true;
				Id = (string)evtjob["id"] ?? "";
				Name = (string)evtjob["name"] ?? "";
				Path = (string)evtjob["path"] ?? "";
				SymbolsLoaded = ((string)evtjob["symbolStatus"] ?? "") == "Symbols Loaded.";
			}
		}

        public JsonObject ModuleJson { get; private set; }

        public bool SymbolsLoaded { get; private set; }
	}
}
