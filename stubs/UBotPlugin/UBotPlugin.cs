// Stand-in for the studio's plug-in API (the UBotPlugin namespace), which no registry serves:
// only the members that the plug-ins call, and StudioStandIn, which plays the host's part.
using System.Collections.Generic;
using System.Windows;

namespace UBotPlugin
{
    public enum UBotType { Text, Table }

    public enum UBotVersion { V1 }

    public class UBotParameterDefinition
    {
        public UBotParameterDefinition(string name, UBotType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public UBotType Type { get; private set; }
    }

    public interface IUBotStudio
    {
        IUBotCommand ContainerParent { get; }
        void RunContainerCommands();
        void SetTable(string name, string[,] table);
    }

    public interface IUBotCommand
    {
        IEnumerable<UBotParameterDefinition> ParameterDefinitions { get; }
        string Category { get; }
        string CommandName { get; }
        bool IsContainer { get; }
        void Execute(IUBotStudio ubotStudio, Dictionary<string, string> parameters);
        UBotVersion UBotVersion { get; }
    }

    public interface IWizard
    {
        Dictionary<string, string> WizardValues { get; }
        Window WizardWindow { get; }
    }

    public interface IWizardEnabled
    {
        IWizard GenerateWizard();
    }

    /// <summary>
    /// One command placed in a script: its parameters and, for a container, the commands nested in it.
    /// </summary>
    public class ScriptStep
    {
        public ScriptStep(IUBotCommand command, Dictionary<string, string> parameters, params ScriptStep[] nested)
        {
            Command = command;
            Parameters = parameters;
            Nested = nested;
        }

        public IUBotCommand Command { get; private set; }
        public Dictionary<string, string> Parameters { get; private set; }
        public ScriptStep[] Nested { get; private set; }
    }

    /// <summary>
    /// Plain stand-in studio: runs a step, lets a container run its nested steps with itself as
    /// ContainerParent, and keeps each table set by name.
    /// </summary>
    public class StudioStandIn : IUBotStudio
    {
        private ScriptStep running;

        public IUBotCommand ContainerParent { get; private set; }

        public Dictionary<string, string[,]> Tables { get; } = new Dictionary<string, string[,]>();

        public void Run(ScriptStep step)
        {
            var caller = running;
            running = step;
            try
            {
                step.Command.Execute(this, step.Parameters);
            }
            finally
            {
                running = caller;
            }
        }

        public void RunContainerCommands()
        {
            var container = running;
            var outer = ContainerParent;
            ContainerParent = container.Command;
            try
            {
                foreach (var child in container.Nested)
                {
                    Run(child);
                }
            }
            finally
            {
                ContainerParent = outer;
            }
        }

        public void SetTable(string name, string[,] table)
        {
            Tables[name] = table;
        }
    }
}
