using GalnoZa.Multiclient;

// Windows Forms under Mono is not safe across threads, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalnoZa.Multiclient.Tests;

public class MainFormTests
{
    internal static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    [Fact]
    public void OpensOnTheLoginScreen()
    {
        using var form = new MainForm();

        Assert.Equal(2, All(form).OfType<TextBox>().Count());
        Assert.Single(All(form).OfType<TextBox>(), box => box.UseSystemPasswordChar);
        Assert.Contains(All(form).OfType<Button>(), button => button.Text == "LOG IN AND CHOOSE CHARACTERS");
    }
}
