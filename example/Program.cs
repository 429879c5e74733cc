// The host's part, and no more: loads the plug-in into the in-memory host and starts it.
// Usage: mono Example.exe <data.json> <settings.json>; then per line a JSON user to save, "delete <id>", or an empty line to stop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CQRiTPlugin;
using IR.Integriti;
using IR.Integriti.DbObjects;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Shape of the first argument's JSON file. Json.NET fills both lists by property name; a
        /// list missing from the file stays null, and the foreach below then throws.
        /// </summary>
        private class HostData
        {
            public List<CardTemplate> CardTemplates { get; set; }
            public List<User> Users { get; set; }
        }

        public static void Main(string[] args)
        {
            var host = new InMemoryHost();
            var data = JsonConvert.DeserializeObject<HostData>(File.ReadAllText(args[0]));
            // Templates and users are saved before the plug-in is given the host. With the
            // in-memory host, each one gets an id here, so the data is already present when the
            // plug-in starts.
            foreach (var template in data.CardTemplates)
                host.Save(template, null);
            foreach (var user in data.Users)
                host.Save(user, null);

            // Single throws unless the plug-in host offers exactly one descriptor.
            var description = new CQRiTPluginHost().GetPluginDescriptors().Single();
            Console.WriteLine($"Plug-in {description.PluginName} ({description.PluginId})");
            description.Initialize(host);
            // These casts expect the descriptor to implement each interface as well; a failed cast
            // throws InvalidCastException.
            var editor = (IUseDefaultConfigurationEditor)description;
            var device = new DeviceInfo { Id = Guid.NewGuid(), Attributes = File.ReadAllText(args[1]) };
            // At first Attributes holds the raw settings file. Reading it through the default
            // editor and serializing it back leaves the device with the plug-in's own serialized
            // form of those settings.
            device.Attributes = editor.SerializeDeviceAttributes(device, editor.RetrieveAttributesForDefaultEditor(device));
            ((IIntegritiPluginDescription)description).AssignDeviceIntegritiAPI(device, host);
            var persisted = (IPersistedConnection)description;
            try
            {
                // InMemoryHost refuses every version and feature licence check with
                // UnauthorizedAccessException. A check made here is printed, and the program
                // carries on.
                persisted.BeginPersistedConnection(device);
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("Licence refused: " + e.Message);
            }

            // Begins behind the licence check.
            var connection = new CQRiTPluginDescription.ConnectionDetails(device, host);
            connection.Start();

            string line;
            // ReadLine gives null at end of input, and IsNullOrWhiteSpace treats that like an
            // empty line, so the loop ends there too.
            while (!string.IsNullOrWhiteSpace(line = Console.ReadLine()))
            {
                if (line.StartsWith("delete "))
                {
                    // long.Parse throws on a non-numeric id, and InMemoryHost.Delete uses Single,
                    // so an unknown id throws too; either one ends the program.
                    host.Delete(long.Parse(line.Substring("delete ".Length)));
                    continue;
                }
                // A line without ID gives null, which matches no user, so a new User is filled,
                // and Save gives it a fresh id because its ID is still 0. An ID that matches no
                // user is copied onto the new User instead, and Save keeps it.
                var id = JObject.Parse(line).Value<long?>("ID");
                var user = host.Query<User>(null).SingleOrDefault(u => u.ID == id) ?? new User();
                // Only the properties named in the line are overwritten, so a line with just ID
                // and PIN keeps the stored names. Under Json.NET's default settings a Cards array
                // is appended to the existing list rather than replacing it.
                JsonConvert.PopulateObject(line, user);
                // Saving the stored instance again does not add it twice; it gets a new row
                // version and a change message.
                host.Save(user, null);
            }

            // Shutdown runs in the reverse order of start-up: the connection stops first, then the
            // persisted connection.
            connection.Shutdown();
            persisted.StopPersistedConnection(device.Id);
        }
    }
}
