/*
 * Compiles C# source in memory with Roslyn and loads the result, and evaluates expressions either
 * as compiled C# or as JavaScript run by Jint. Eval wraps an expression in a generated class,
 * passes it to Compile and invokes the generated method through reflection. CodeGenResult carries
 * the diagnostics and, on success, the loaded assembly. EvalJS runs a script with a console object
 * that both echoes and records log output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;


using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;

using Jint;

namespace BelroMex.General;

public static class CodeGen
{
  /// <summary>
  /// Compiles the given code
  /// </summary>
  /// <param name="code">The source code.</param>
  public static CodeGenResult Compile(this string code)
  {
    var assemblyName = string.Format("Ass_{0}", Guid.NewGuid());
    var codeString = SourceText.From(code);

    var options = CSharpParseOptions.Default;

    var st = SyntaxFactory.ParseSyntaxTree(codeString, options);

    // References are built from every assembly loaded in the process; any one for which opening
    // its file stream throws is left out by the empty catch.
    var references = new List<PortableExecutableReference>();
    foreach (var lib in AppDomain.CurrentDomain.GetAssemblies())
    {
      try
      {
        references.Add(MetadataReference.CreateFromStream(lib.GetFiles().FirstOrDefault()));
      }
      catch { }
    }
   references.Add(MetadataReference.CreateFromFile(typeof(object).Assembly.Location));

    var compilation = CSharpCompilation.Create(assemblyName,
      new[] { st },
      references.ToArray(),
      new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

    MemoryStream assemblyStream = new MemoryStream();
    MemoryStream symbolsStream = new MemoryStream();

    // The symbols stream is written but not kept; only the assembly bytes reach CodeGenResult.
    var er = compilation.Emit(assemblyStream, symbolsStream);
    return new CodeGenResult(er, assemblyStream);
  }

  /// <summary>
  /// Splits text into lines, treating \r, \n and \r\n each as one break, and a final break adds no
  /// empty line. Example: for a\r\nb, a is yielded at \r, the \n is skipped, and the last char b is
  /// added after the loop, giving a and b.
  /// </summary>
  static IEnumerable<string> ByLine(string text)
  {
    StringBuilder buf = new StringBuilder();

    for (int i = 0; i < text.Length - 1; i++)
    {
      if (text[i] == '\n' || text[i] == '\r')
      {
        yield return buf.ToString();
        buf.Clear();

        // a Windows line ends with "\r\n"
        if (text[i] == '\r' && text[i + 1] == '\n')
          i++;
      }
      else
        buf.Append(text[i]);
    }

    if (!text[text.Length - 1].In('\r', '\n'))
      buf.Append(text[text.Length - 1]);

    yield return buf.ToString();
  }

  /// <summary>
  /// Lines that are using directives go above the generated class, and everything else becomes the
  /// body of a return statement. Example: with T as int, 1 + 2 compiles to a static Eval returning
  /// System.Int32 whose body returns 1 + 2, and the call yields 3.
  /// </summary>
  public static T Eval<T>(this String expression)
  {
    string usings = "";
    string code = "";

    foreach (string line in ByLine(expression))
    {
      if (line.Trim().StartsWith("using") && line.Trim().EndsWith(";"))
        usings += line + "\r\n";
      else
        code += line + "\r\n";
    }

    var st = new StringWriter();
    st.WriteLine("using System;");
    st.WriteLine(usings);
    st.WriteLine("public class ABC {");
    st.WriteLine("public static " + typeof(T).FullName + " Eval() { return " + code + "; } ");
    st.WriteLine("}");

    var result = Compile(st.ToString());

    if (result.IsSuccess)
    {
      var cls = result.GeneratedAssembly.GetType("ABC");
      var mi = cls.GetMethod("Eval");
      return (T)mi.Invoke(null, null);
    }
    else
      throw new Exception(result.ErrorMessage);
  }

  class Streamer
  {
    public void WriteBytes(string fileName, byte[] buffer)
    {
      File.WriteAllBytes(fileName, buffer);
    }

    public byte[] ReadBytes(string fileName)
    {
      return File.ReadAllBytes(fileName);
    }
  }

  class SimpleConsole
  {
    public SimpleConsole(TextWriter output)
    {
      this.Output = output;
    }

    StringWriter mBuffer = new StringWriter();

    public TextWriter Output { get; private set; }

    public String GetConsoleStatements()
    {
      return mBuffer.ToString();
    }

    /// <summary>
    /// Each line goes both to the given writer and to the buffer that is read back as the log.
    /// </summary>
    public void log(object content)
    {
      mBuffer.WriteLine(content);
      Output.WriteLine(content);
    }
  }

  public static T EvalJS<T>(this string expression, TextWriter output = null)
  {
    // Passing TextWriter.Null keeps the other overload from defaulting to Console.Out.
    return expression.EvalJS<T>(out _, output ?? TextWriter.Null);
  }

  public static T EvalJS<T>(this string expression, out string log, TextWriter output = null)
  {
    Engine e = new Engine();

    if (output == null)
      output = Console.Out;

    var console = new SimpleConsole(output);
    e.SetValue("console", console);

    // Scripts get whole-file byte reads and writes by path through the global Streamer.
    e.SetValue("Streamer", new Streamer());

    object result = e.Evaluate(expression).ToObject();
    // script numbers are doubles; one asked for as another type is converted
    T ret = result is T value ? value : (T)Convert.ChangeType(result, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    log = console.GetConsoleStatements();

    return ret;
  }
}

public class CodeGenResult
{
  public Assembly GeneratedAssembly { get; private set; } = null;

  public CodeGenResult(EmitResult er, MemoryStream dll)
  {
    this.IsSuccess = er.Success;
    this.ErrorDetails = er.Diagnostics.ToArray();

    var sw = new StringWriter();
    foreach(var diagnostic in er.Diagnostics)
    {
      sw.WriteLine(diagnostic);
    }
    this.ErrorMessage = sw.ToString();
    if(this.IsSuccess)
      this.GeneratedAssembly = System.Reflection.Assembly.Load(dll.ToArray());
    

  }

  public bool IsSuccess { get; private set; }
  public string ErrorMessage { get; private set; }
  public Microsoft.CodeAnalysis.Diagnostic[] ErrorDetails { get; private set; }
}
