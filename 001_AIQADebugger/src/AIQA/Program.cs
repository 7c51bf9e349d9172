/*
 * Runs a console tool that asks for a server, user email and project location, then starts a
 * Debugger with them. The defaults come from a JSON settings file saved by the previous run, and
 * the answers are written back before the debugger starts. Separate test routines exercise other
 * pieces: buffered process output capture, starting and killing a script, and a DAP adapter
 * session (initialize, breakpoints, attach, stack traces, evaluation, stepping, detach). The last
 * one drives Chrome through Selenium to capture and shrink a screenshot.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelroMex.Json;
using System.Diagnostics;
using BelroMex.General;
using System.Drawing;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;

namespace AIQA
{
	internal class Program
	{
        static void Main(string[] args)
		{
			Console.Title = "AI QA Hook";
			Console.Write("\u001b]9;12;#FFFF00\u0007");
			// All prompts, the settings save and the debugger start happen inside this call,
			// before "adapter running" is printed; the final ReadLine keeps the process open until
			// Enter.
			StartQAClient();
			Console.WriteLine("adapter running");
			Console.ReadLine();
        }

		private static void TestProcessEnhancements()
		{

			using (StreamWriter sw = new StreamWriter(@"D:\code\git\Taxes\TaxesWebServer\quickread.ps1"))
			{
				sw.Write("Get-Content -Path \"d:\\bloodtext.txt\"");

			}


			var filePath = @"D:\code\git\Taxes\TaxesWebServer\test-script2.ps1";

			var fullName = "quickread.ps1";
			// The script actually launched is the file name taken from filePath, run by bare name
			// relative to the working directory set below.
			fullName = Path.GetFileName(filePath);
			var tempFile = Path.GetFileName(fullName);

			var startInfo = new ProcessStartInfo("powershell", "-file " + tempFile);
			// PowerShell resolves the bare "-file" name against this directory, so it must be the
			// script's own folder.
			startInfo.WorkingDirectory = Path.GetDirectoryName(filePath);

			var process = ProcessExtensions.StartProcessWithBufferCapture(startInfo);
			process.WaitForProcessExit(-1);
			// Stderr is printed first and stdout only after an Enter press, so the two streams can
			// be read separately.
			Console.WriteLine("Error Stream\r\n{0}", process.GetStdErr());
			Console.WriteLine("Press enter to continue");
			Console.ReadLine();

            Console.WriteLine("Output Stream\r\n{0}", process.GetStdOut());
			Console.WriteLine("Press enter to continue");
			Console.ReadLine();
        }

		private static void TestStartAndStop()
		{
			ProcessStartInfo startInfo = new ProcessStartInfo(@"D:\code\git\Taxes\TaxesWebServer\start_python.cmd");
			Process process = Process.Start(startInfo);
			Console.WriteLine("process started... press enter to kill: {0}", process.Id);
			Console.ReadLine();
			Console.WriteLine("Is Running {0}", process.HasExited);
			process.Kill();
		}

		private const string SETTINGS_FILE = "previous_settings.json";
		private static Settings LoadDefaultParameters()
		{
			// A missing file gives an empty object, and a file holding JSON null also falls back
			// to one through the ??; a file whose top level is an array or a value fails the
			// JsonObject cast instead.
			JsonObject jObjSettings = File.Exists(SETTINGS_FILE) ? 
				(JsonObject)JsonObject.Parse(File.ReadAllText(SETTINGS_FILE)) ?? new JsonObject()
				: new JsonObject();

			// Keys are filled only when absent, so saved values win over defaults; a file holding
			// only "server" keeps that server and gets the default email and an empty location.
			if (!jObjSettings.ContainsKey("server")) jObjSettings["server"] = "https://qa-server.example/";
			if (!jObjSettings.ContainsKey("user_email")) jObjSettings["user_email"] = "qa.user@mail.example";
			if (!jObjSettings.ContainsKey("project_location")) jObjSettings["project_location"] = "";
			return jObjSettings.ToObject<Settings>() ?? new Settings();
		}

		/// <summary>
		/// The JsonPropertyName keys match those read by LoadDefaultParameters, so what
		/// StartQAClient serializes loads back unchanged on the next run.
		/// </summary>
		class Settings
		{
			[System.Text.Json.Serialization.JsonPropertyName("server")]
			public string Server { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("user_email")]
            public string UserEmail { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("project_location")]
            public string ProjectLocation { get; set; } = "";
        }

        private static void StartQAClient()
		{
			var settings = LoadDefaultParameters();
			Console.WriteLine("Select server press enter for default [{0}]", settings.Server);
            var line = Console.ReadLine();
            // Pressing Enter alone (or end of input, where ReadLine gives null) keeps the default;
            // any other text, even spaces, replaces it.
            if (!string.IsNullOrEmpty(line)) settings.Server = line;

			Console.WriteLine("Select user email press enter for default [{0}]", settings.UserEmail);
            line = Console.ReadLine();
            if (!string.IsNullOrEmpty(line)) settings.UserEmail = line;

            Console.WriteLine("Select virtual directory press enter for default [{0}]", settings.ProjectLocation);
            line = Console.ReadLine();
            if (!string.IsNullOrEmpty(line)) settings.ProjectLocation = line;

            // Serialize the object to a JSON string
            string jsonString = JsonSerializer.Serialize(settings);
            // Saving before the debugger starts makes these answers the next run's defaults; the
            // relative file name resolves against the current working directory.
            File.WriteAllText(SETTINGS_FILE, jsonString);

            Debugger debug = new Debugger(settings.Server, settings.UserEmail, settings.ProjectLocation);
            debug.Start();
		}


        /// <summary>
        /// Requests go in the order initialize, setBreakpoints, configurationDone, attach, and each
        /// is awaited so its response prints before the next is sent.
        /// </summary>
        private static async Task TestNetcoredbg()
        {
            DAP dap = new DAP(@"D:\netcoredb\netcoredbg.exe");

            Thread.Sleep(1000);

            DebuggerMessage msg = dap.CreateInitialize("coreclr");
            Console.WriteLine((await dap.SendMessageAsync(msg))?.ToString());
            Console.WriteLine("Got event");
            DebuggerMessage bpmsg = dap.SetBreakPoints(@"D:\code\DebuggingTest\Program.cs", [21]);
            Console.WriteLine((await dap.SendMessageAsync(bpmsg))?.ToString());
            msg = dap.ConfigurationDone();
            Console.WriteLine((await dap.SendMessageAsync(msg))?.ToString());

            Console.WriteLine("Attempting to attach");
            
            msg = dap.Attach(@"DebuggingTest.exe");
            // A null from Attach is treated as the named process not running, and the test ends
            // there.
            if (msg == null)
            {
                Console.WriteLine("DebuggingTest.exe is not running");
                return;
            }
            await dap.SendMessageAsync(msg);

            // Stack inspection, evaluation and stepping run only when this first wait reports a
            // hit.
            if (dap.WaitForBreakpointHit(10*60))
            {
                Console.WriteLine("Round 1");
                var sc = await dap.GetStackTrace(0, 5);
                foreach (var stack in sc)
                {
                    Console.WriteLine(stack);
                }

                // Expressions are evaluated in the context of sc[0], the first frame returned.
                var result = await sc[0].Eval("time");
                Console.WriteLine(result);
                result = await sc[0].Eval("this.mLastUpdated.ToString()");
                Console.WriteLine(result);
				dap.Continue();
				dap.WaitForBreakpointHit(10 * 60);

				Console.WriteLine("Round 2");

				sc = await dap.GetStackTrace(0, 5);
				foreach (var stack in sc)
                {
                    Console.WriteLine(stack);
                }

                result = await sc[0].Eval("time");
                Console.WriteLine(result);
                result = await sc[0].Eval("this.mLastUpdated.ToString()");
                Console.WriteLine(result);
                Console.WriteLine("Line {0}", sc[0].GetLine());
                // After each step one frame is fetched again so the printed line reflects where
                // execution stopped.
                await dap.StepOver();
                sc = await dap.GetStackTrace(0, 1);
                Console.WriteLine("Line {0}", sc[0].GetLine());
                await dap.StepOver();
                sc = await dap.GetStackTrace(0, 1);
                Console.WriteLine("Line {0}", sc[0].GetLine());
                Console.WriteLine(await sc[0].Eval("this.mLastUpdated.ToString()"));

                Console.WriteLine("Press enter to detach");
                Console.ReadLine();

                await dap.Detach(false, false);

            }
        }
        private static async Task TestVsdbg()
        {
			DAP dap = new DAP(@"D:\code\git\jdoe\TH5\.vsdbg2\vsdbg.exe");

			Thread.Sleep(5000);
            Console.WriteLine("begin");

			var msg = dap.CreateInitialize("coreclr");
			JsonObject jObj = await dap.SendMessageAsync(msg);
			Console.WriteLine(jObj.ToString());

			var bpmsg = dap.SetBreakPoints(@"D:\code\git\jdoe\TH5\Components\Pages\login.razor", [73]);
            // The breakpoint request is sent without awaiting, and its Waiter is reused below to
            // block on each signal.
            dap.SendMessage(bpmsg);

            msg = dap.Attach(3797068, ".NET Core Attach");

            jObj = await dap.SendMessageAsync(msg);
            Console.WriteLine(jObj);
			// The loop never ends, printing bpmsg.Response every time its Waiter is signaled.
			while (true)
			{
				Console.WriteLine("Waiting for break point to hit");
				bpmsg.Waiter.WaitOne();

				Console.WriteLine(bpmsg.Response);

			}

		}


        private static void TestScreenshot()
		{
			ChromeOptions options = new ChromeOptions();
			options.AddArgument("--disable-gpu");
			Console.WriteLine("Hello, World!");
			var driver = new OpenQA.Selenium.Chrome.ChromeDriver(options);
			// The ten-second implicit wait applies to FindElement below, which retries until the
			// element appears or the time runs out.
			driver.Manage().Timeouts().ImplicitWait = TimeSpan.FromSeconds(10);
			driver.Manage().Window.Size = new Size(1280, 768);
			driver.Manage().Window.Position = new Point(0, 0);
			driver.Navigate().GoToUrl("https://qa-server.example");
			var element = driver.FindElement(By.CssSelector("textarea[id='promptTextArea'"));
			Console.WriteLine("Waiting");
			Console.ReadLine();

			var screenshot = driver.GetScreenshot();
			using MemoryStream ms = new MemoryStream(screenshot.AsByteArray);
			using System.Drawing.Image image = System.Drawing.Image.FromStream(ms);

			using Bitmap target = new Bitmap(image.Width / 2, image.Height / 2);
			// new Rectangle(x,y,width,height) '
			using (Graphics g = Graphics.FromImage(target))
			{
				// The whole capture is scaled into a target half as wide and half as tall; integer
				// division rounds down, so a 1265 by 681 capture becomes 632 by 340.
				g.DrawImage(image, new Rectangle(0, 0, target.Width, target.Height),
					new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
			}
			target.Save(@"d:\screenshot2.png", System.Drawing.Imaging.ImageFormat.Png);

			image.Save(@"d:\screenshot1.png", System.Drawing.Imaging.ImageFormat.Png);
			// The driver is disposed only after both images are saved, which closes the browser.
			driver.Dispose();

		}
    }
}
