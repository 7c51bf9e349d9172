using Python.Runtime;
using System;
using System.IO;
using System.Linq;

namespace WPFExtensionLibrary.General {
   
   /// <summary>
   /// Provides a set of utilities for working with the python runtime.
   /// </summary>
   public static class PythonUtilities {

      /// <summary>
      /// Locates the (presumed) latest version of the python .dll on the system identified by
      /// existence of python.exe and the name of the .dll file being python#.dll
      /// </summary>
      public static string GetPythonDLLPath() {
         // An empty string is returned when no matching DLL is found.
         string possibleDll = "";
         var pathEnvironmentVariable = Environment.GetEnvironmentVariable("path");
         // Splits on ';', the Windows path separator. Empty or missing entries are skipped by the
         // Directory.Exists check.
         var pathElements = pathEnvironmentVariable.Split(';');

         foreach (var item in pathElements) {
            if (!Directory.Exists(item))
               continue;

            // Only the first PATH directory containing python.exe is examined. Within it, the
            // first python*.dll other than python3.dll is taken, in GetFiles order.
            if (Directory.GetFiles(item, "python.exe").Any()) {
               foreach (var dll in Directory.GetFiles(item, "python*.dll")) {
                  if (Path.GetFileName(dll).ToLower() != "python3.dll") {
                     possibleDll = dll;
                     break;
                  }
               }

               // Stops here even if that directory held no matching DLL.
               break;
            }
         }

         return possibleDll;
      }


      /// <summary>
      /// Called by users of the API to initialize the python environment to a state usable by
      /// the library.  Specifically sets  PythonDLL property of the Runtime, calls Initialize
      /// on the PythonEngine and sets the PythonPath.
      /// </summary>
      public static void InitializePythonEnvironment(string path = null) {
         // The DLL path must be set before PythonEngine.Initialize.
         Runtime.PythonDLL = GetPythonDLLPath();
         PythonEngine.Initialize();

         if (path == null)
            path = Directory.GetCurrentDirectory();
         
         PythonEngine.PythonPath = path;
      }
   }
}
