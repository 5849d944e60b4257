using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

// Windows Forms under Mono is not safe across threads, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalnoZa.Multiclient.Tests;

public class MainFormTests
{
    internal static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Runs a test on the one thread that makes every control, as in the launcher: Windows Forms
    /// under Mono delivers work posted through its synchronization context to the thread that
    /// first used it.
    /// </summary>
    internal static void OnUiThread(Action test)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        UiThread.Work.Add(() =>
        {
            try { test(); }
            catch (Exception exception) { error = ExceptionDispatchInfo.Capture(exception); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }

    private static class UiThread
    {
        public static readonly BlockingCollection<Action> Work = new();

        static UiThread()
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var work in Work.GetConsumingEnumerable())
                    work();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }

    internal static Button Button(Control parent, string text) => All(parent).OfType<Button>().Single(button => button.Text == text);

    /// <summary>
    /// Runs the form's posted work until the condition yields a value, for up to ten seconds.
    /// </summary>
    internal static T WaitFor<T>(Func<T?> condition)
    {
        for (var tries = 0; tries < 1000; tries++)
        {
            Application.DoEvents();
            if (condition() is { } value && !Equals(value, false))
                return value;
            Thread.Sleep(10);
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// Shows the form, logs in and returns the character list.
    /// </summary>
    internal static CheckedListBox LogIn(MainForm form)
    {
        form.Show();
        var fields = All(form).OfType<TextBox>().ToList();
        fields[0].Text = "demo";
        fields[1].Text = "secret";
        Button(form, "LOG IN AND CHOOSE CHARACTERS").PerformClick();
        return WaitFor(() => All(form).OfType<CheckedListBox>().SingleOrDefault());
    }

    [Fact]
    public void OpensOnTheLoginScreen() => OnUiThread(() =>
    {
        using var form = new MainForm();

        Assert.Equal(2, All(form).OfType<TextBox>().Count());
        Assert.Single(All(form).OfType<TextBox>(), box => box.UseSystemPasswordChar);
        Assert.Contains(All(form).OfType<Button>(), button => button.Text == "LOG IN AND CHOOSE CHARACTERS");
    });

    [Fact]
    public void ChoosesUpToFourCharactersAndGoesBack() => OnUiThread(() =>
    {
        using var server = new FakeLoginServer(LoginServiceTests.Reply);
        using var form = new MainForm();

        var list = LogIn(form);

        Assert.Equal("Amy  •  Level 20 Druid  •  Borvik", list.Items[0].ToString());
        for (var index = 0; index < 5; index++)
        {
            list.SetItemChecked(index, true);
            WaitFor(() => All(form).OfType<Label>().Any(label => label.Text == $"{Math.Min(4, index + 1)} of 4 selected"));
        }
        Assert.Equal(4, list.CheckedItems.Count);
        Assert.False(list.GetItemChecked(4));

        Button(form, "BACK").PerformClick();
        Assert.Equal(2, All(form).OfType<TextBox>().Count());
    });
}
