/*
 * Shared test support. Scratch gives each test its own temp folder and captures the console output
 * and errors until it is disposed. Ui runs all windows on one STA thread, closes or answers modal
 * dialogs from a timer, and reaches private fields and methods by reflection. Parallel tests are
 * turned off for the assembly because Scratch swaps the process-wide console writers and Ui.Answer
 * is one static, so two tests at once would mix their output and their dialog answers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using RallaLix.Browser;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaLix.Browser.Tests;

/// <summary>A folder of its own for a test, and the console output of what it runs.</summary>
public sealed class Scratch : IDisposable
{
    /// <summary>
    /// Saved at construction and restored on Dispose.
    /// </summary>
    private readonly TextWriter savedOut = Console.Out, savedError = Console.Error;
    private readonly StringWriter output = new(), errors = new();

    public Scratch()
    {
        // A new GUID gives each test a folder of its own.
        Dir = Path.Combine(Path.GetTempPath(), "elbevio-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        // Synchronized, because background work such as conversions can write from other threads.
        Console.SetOut(TextWriter.Synchronized(output));
        Console.SetError(TextWriter.Synchronized(errors));
    }

    public string Dir { get; }

    public string Out => output.ToString();

    public string Errors => errors.ToString();

    public string File(string name, string text)
    {
        string path = Path.Combine(Dir, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>An HTML page of <paramref name="sections"/> headed paragraphs.</summary>
    public string Page(string name, int sections, string title = "Test page")
        => File(name, $"<html><head><title>{title}</title><style>p {{ color: red }}</style></head><body>"
            + string.Concat(Enumerable.Range(1, sections).Select(i => $"<h2>Section {i}</h2><p>"
                + string.Join(" ", Enumerable.Repeat("lorem ipsum dolor sit amet", 30)) + "</p>"))
            + "<p>The end &amp; goodbye</p></body></html>");

    /// <summary>
    /// Always writes pd4browser.properties in Dir, so a second call replaces the first file.
    /// </summary>
    public BrowserSettings Settings(string text) => BrowserSettings.Load(File("pd4browser.properties", text));

    /// <summary>What poppler's pdftotext or pdfinfo reads from a PDF.</summary>
    public static string Poppler(string tool, string pdf)
    {
        // With "-" as the output, pdftotext writes to standard output. The path is quoted in case
        // it holds spaces.
        using var process = Process.Start(new ProcessStartInfo(tool, $"\"{pdf}\"" + (tool == "pdftotext" ? " -" : "")) { RedirectStandardOutput = true, UseShellExecute = false })!;
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }

    public void Dispose()
    {
        Console.SetOut(savedOut);
        Console.SetError(savedError);
        // An IOException while deleting is ignored so a file still in use does not fail the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>Windows on one thread of their own, as the program's UI thread (Mono's Windows Forms
/// marshals to the first thread that used it).</summary>
public static class Ui
{
    /// <summary>
    /// Queue of bodies that the UI thread runs one after another.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();

    static Ui()
    {
        // A background thread does not keep the test process alive, and every Run body runs on
        // this same thread.
        var thread = new Thread(() => { foreach (var action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Answers a dialog instead of closing it, when it returns true.</summary>
    public static Func<Form, bool>? Answer { get; set; }

    /// <summary>
    /// Lists every descendant depth first, each control before its children.
    /// </summary>
    public static IEnumerable<Control> All(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Single throws unless exactly one button has the text. The true result lets Press serve as an
    /// Answer.
    /// </summary>
    public static bool Press(Control parent, string button)
    {
        All(parent).OfType<Button>().Single(b => b.Text == button).PerformClick();
        return true;
    }

    /// <summary>
    /// Queues the body on the UI thread and blocks until it ends, then rethrows any failure with
    /// its original stack.
    /// </summary>
    public static void Run(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            // Closes the message boxes that the program shows, as a user would.
            using var closer = new System.Windows.Forms.Timer { Interval = 200 };
            // Every 200 ms, while the body pumps messages, each modal form is offered to Answer.
            closer.Tick += (_, _) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    // Any form that Answer does not take, or every form when no Answer is set, is
                    // closed.
                    if (Answer?.Invoke(f) != true)
                        f.Close();
                }
            };
            closer.Start();
            // Answer is cleared after each body, so a test's answers do not carry over.
            try { body(); } catch (Exception e) { error = e; } finally { Answer = null; done.Set(); }
        });
        done.Wait();
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Waits up to 30 seconds, handling UI events meanwhile, so it must run on the UI thread.
    /// </summary>
    public static void WaitFor(Func<bool> condition, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("waited in vain for " + what);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Handles UI events for a fixed time, for layout work that has no flag to wait on.
    /// </summary>
    public static void Pump(int milliseconds)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Looks only among non-public instance fields of the object's runtime type. A missing field
    /// fails with a null reference.
    /// </summary>
    public static T Get<T>(object target, string field)
        => (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    /// <summary>
    /// Finds non-public instance or static methods, including protected ones from base classes.
    /// Invoke wraps any exception thrown inside the method in a TargetInvocationException.
    /// </summary>
    public static object? Call(object target, string method, params object[] args)
        => target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(target, args);
}
