// Stand-in for the game client's system\L2.exe, which can't be had here. Started, it appends one
// line (time, working directory, arguments) to L2.log in its working directory and exits.
namespace Quaravio.Updater.Stubs;

internal static class Program
{
    private static void Main(string[] args)
    {
        File.AppendAllText("L2.log", $"{DateTime.Now:O}\t{Environment.CurrentDirectory}\t{string.Join(" ", args)}{Environment.NewLine}");
    }
}
