// The host's part only: creates the WDE stand-in objects and the module as WDE would, then turns each
// typed line into what the agent's desktop would do. Type a line alone to see them.
using System;
using System.Collections.Generic;
using System.Linq;
using Genesyslab.Desktop.Infrastructure.Commands;
using Genesyslab.Desktop.Infrastructure.Configuration;
using Genesyslab.Desktop.Modules.Core.Model.Agents;
using Genesyslab.Desktop.Modules.Core.Model.Interactions;
using Genesyslab.Desktop.Modules.PeltezaCallControl;
using Genesyslab.Desktop.Modules.SIPEndpointCommunication;
using Genesyslab.Desktop.Modules.Windows.Event;
using Genesyslab.Platform.Commons.Logging;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Unity;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Maps each call line to the state it moves a call to. retrieve gives Connected, just as
        /// connect does, so a held call comes back Connected. ring and dial also look up their
        /// state here but have their own branch, since they make a new call.
        /// </summary>
        private static readonly Dictionary<string, InteractionStateType> CallLines = new Dictionary<string, InteractionStateType>
        {
            { "ring", InteractionStateType.Ringing }, { "dial", InteractionStateType.Dialing },
            { "connect", InteractionStateType.Connected }, { "hold", InteractionStateType.Held },
            { "retrieve", InteractionStateType.Connected }, { "release", InteractionStateType.Ended },
        };

        public static void Main()
        {
            List<InteractionVoice> calls = new List<InteractionVoice>();
            SIPEndpointCommunication sipEndpoints = new SIPEndpointCommunication();
            UnityContainer container = new UnityContainer();
            container.RegisterInstance<ISIPEndpointCommunication>(sipEndpoints);
            CommandManager commandManager = new CommandManager();
            // A call parameter shows as its one-based place in calls, so the first call rung or
            // dialled is call 1; a call not in the list would show as call 0, and any other value
            // by its ToString.
            commandManager.Executed += (name, parameters) => Console.WriteLine("WDE runs " + name + ": " + string.Join(", ",
                parameters.Select(p => p.Key + " = " + (p.Value is InteractionVoice call ? "call " + (calls.IndexOf(call) + 1) : p.Value))));
            ConfigManager configManager = new ConfigManager();
            // Both privileges are held from the start; the tests expect login to do nothing
            // without the first and mute to need the second.
            configManager.Privileges.Add("InteractionWorkspace.PeltezaCallControl.canUse");
            configManager.Privileges.Add("InteractionWorkspace.SIP.UseSIPEndpoint");
            InteractionManager interactionManager = new InteractionManager();
            EventAggregator eventAggregator = new EventAggregator();
            Agent agent = new Agent();
            new PeltezaCallControlModule(container, null, null, commandManager, configManager, interactionManager,
                eventAggregator, agent, new ConsoleLogger("WDE", false)).Initialize();

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Runs of spaces give no empty words. A blank line gives no words at all, so
                // words[0] throws IndexOutOfRangeException, which the catch turns into the list of
                // lines.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (line.Trim() == "login")
                    {
                        eventAggregator.GetEvent<LoginPreEvent>().Publish(null);
                    }
                    else if (line.Trim() == "logout")
                    {
                        eventAggregator.GetEvent<LogoutPreEvent>().Publish(null);
                    }
                    else if (words[0] == "ring" || words[0] == "dial")
                    {
                        // A call's number is its one-based place in calls. If the number is
                        // missing, words[1] throws before anything is added.
                        calls.Add(new InteractionVoice { PhoneNumber = words[1] });
                        interactionManager.SetState(calls.Last(), CallLines[words[0]]);
                        Console.WriteLine("call " + calls.Count);
                    }
                    else if (CallLines.ContainsKey(words[0]))
                    {
                        // n counts from 1, so release 2 moves calls[1]; calls are never removed,
                        // so a released call keeps its number. A non-number throws FormatException
                        // and an out-of-range n throws ArgumentOutOfRangeException.
                        interactionManager.SetState(calls[int.Parse(words[1]) - 1], CallLines[words[0]]);
                    }
                    else if (words[0] == "mute")
                    {
                        sipEndpoints.FindSIPEndpoint(calls[int.Parse(words[1]) - 1]).IsMicrophoneMuted = words[2] == "on";
                    }
                    else if (words[0] == "status")
                    {
                        ((MediaVoice)agent.FirstMediaVoice).Status = words[1];
                    }
                    else
                    {
                        throw new ArgumentException("No such line");
                    }
                }
                catch (Exception err)
                {
                    // Every bad line prints the exception's message and the list of lines, then
                    // the loop goes on.
                    Console.WriteLine(err.Message + ". Lines: login, logout, ring <number>, dial <number>, connect <n>, hold <n>, retrieve <n>, " +
                                      "release <n>, mute <n> on/off, status <text>, quit");
                }
            }
        }
    }
}
