using System.Reflection;
using Avalonia.Threading;
using LorneLin.Core;
using LorneLin.Desktop;
using Stubs.Xtream;

namespace LorneLin.Tests;

/// <summary>A main window with a session on the IPTV stand-in, begun behind the licence check.</summary>
internal sealed class TestWindow : IDisposable
{
    public XtreamStandIn Server { get; } = new XtreamStandIn().Start();
    public MainWindow Window { get; }
    public SourceSession Session { get; }

    public TestWindow()
    {
        // Each window keeps its state in a data folder of its own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("x3-data-").FullName);
        Window = new MainWindow { Width = 1280, Height = 800 };
        Window.Show();
        Session = Authorized(Server);
        Call("StartSession", Session);
    }

    /// <summary>A session on the stand-in's account, begun behind the licence check.</summary>
    public static SourceSession Authorized(XtreamStandIn server)
    {
        var session = new SourceSession(server.BaseUri, "srv", server.Username, server.Password);
        session.RenewAuthorization(600);
        return session;
    }

    /// <summary>Calls one of the window's own private members, as its controls would.</summary>
    public object? Call(string name, params object?[] args) =>
        typeof(MainWindow).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(method => method.Name == name && method.GetParameters().Length == args.Length)
            .Invoke(Window, args);

    public T Field<T>(string name) =>
        (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(Window)!;

    /// <summary>Runs the UI loop until the condition holds, at most ten seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    public void Dispose()
    {
        Window.Close();
        Server.Dispose();
    }
}
