// Stand-in for RhinoCommon's Rhino.Commands: commands are registered when the host creates them.
namespace Rhino.Commands;

/// <summary>
/// Only Success is defined here; RhinoCommon's Result also has Cancel, Nothing and Failure.
/// </summary>
public enum Result
{
    Success = 0
}

public enum RunMode
{
    Interactive = 0,
    Scripted = 1
}

public abstract class Command
{
    private static readonly List<Command> _commands = new();

    protected Command()
    {
        lock (_commands) _commands.Add(this);
    }

    public abstract string EnglishName { get; }

    protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal static IReadOnlyList<Command> All
    {
        get { lock (_commands) return _commands.ToArray(); }
    }

    internal static Command? Find(string englishName) =>
        All.FirstOrDefault(c => c.EnglishName.Equals(englishName, StringComparison.OrdinalIgnoreCase));
}
