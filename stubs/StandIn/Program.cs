// STAND-IN: this is not the Agent or the Control Service. Those are other programs that the
// launcher only starts and watches, and they cannot be had here. This one program stands in for
// both, told apart by its own file name, and does only what the launcher relies on.
using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Text;

// What the real programs do when their SQL database check fails.
const int sqlCodeError = 13579;

if (File.Exists(Path.Combine(AppContext.BaseDirectory, "sql-error")))
    return sqlCodeError;

if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "ControlService")
{
    var web = new HttpListener();
    web.Prefixes.Add("http://localhost:5000/");
    web.Start();
    _ = Task.Run(async () =>
    {
        var page = Encoding.UTF8.GetBytes("<html><body><h1>Control Service (stand-in)</h1></body></html>");
        while (true)
        {
            var context = await web.GetContextAsync();
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page);
            context.Response.Close();
        }
    });

    var pipeName = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(attribute => attribute.Key == "LauncherPipeName").Value;
    try
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        pipe.Connect(2000);
        pipe.Write(Encoding.UTF8.GetBytes("Web is ready"));
    }
    catch (TimeoutException)
    {
        // no launcher listens
    }
}

Thread.Sleep(Timeout.Infinite);
return 0;
