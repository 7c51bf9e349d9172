/*
 * Reads a module event's body into id, name, path and symbol status. Only an event whose
 * body.module is an object is marked valid, and DebuggerModuleCollection drops the rest.
 */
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
			var module = ((JsonObject)evt["body"])["module"] as JsonObject;
			if (module != null)
			{
				IsValid = true;
				Id = (string)module["id"] ?? "";
				Name = (string)module["name"] ?? "";
				Path = (string)module["path"] ?? "";
				// Symbols count as loaded only when the status text equals this exact string.
				SymbolsLoaded = ((string)module["symbolStatus"] ?? "") == "Symbols Loaded.";
			}
		}

        public JsonObject ModuleJson { get; private set; }

        public bool SymbolsLoaded { get; private set; }
	}
}
