/*
 * Contract for console commands: a description, usage help and execution.
 */
namespace Oblatix.ManicTime.Mtc.Commands
{
    public interface ICommand
    {
        string Info { get; }
        void Help();
        CommandResult Execute(string[] args);
    }
}
