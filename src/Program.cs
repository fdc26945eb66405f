/*
 * Runs a console front end that scans for, pairs with, connects to and exchanges byte frames with
 * Bluetooth devices, in one of two modes chosen by a command-line flag. Main picks the mode,
 * builds the connector with that mode's pin callback, subscribes the same four discovery handlers
 * and enters a read loop that runs until quit or end of input. Human mode splits each line on
 * spaces and dispatches it in ExecuteCommand. JSON mode parses each line in ParseJsonCommand into
 * a concrete command type, dispatches it in ExecuteJsonCommand, and wraps each reply with the
 * request's receipt number. Both modes share two pieces of static state: the table of open device
 * links keyed by device id, and a single pin slot that the pin command fills and the blocking pin
 * callbacks poll and empty during pairing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BRIROZA_SCHEMA.DeviceCommunication.Discovery;
using ConnectedComputer = TELRELOR_NET.DeviceCommunication.Discovery.Windows10.ConnectedComputer;
using Windows10DeviceConnector = TELRELOR_NET.DeviceCommunication.Connection.Windows10.Windows10DeviceConnector;
using Windows10DeviceDiscoverer = TELRELOR_NET.DeviceCommunication.Discovery.Windows10.Windows10DeviceDiscoverer;
using Windows10DevicePairing = TELRELOR_NET.DeviceCommunication.Connection.Pairing.Windows10.Windows10DevicePairing;


namespace BriroZa
{
    /// <summary>
    /// Holds all state in static fields, so the whole process has one discoverer, one connector and
    /// one connection table, all set up in Main before either loop starts.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Single discoverer whose four events are subscribed in Main; every scan, stop-scan,
        /// scan-type and bonded-device query in both modes goes through it.
        /// </summary>
        private static Windows10DeviceDiscoverer _discoverer = new Windows10DeviceDiscoverer();

        /// <summary>
        /// Open device links keyed by the device id string supplied at connect. Entries are added
        /// only after a successful connect and are removed by each link's disconnect callback.
        /// Every data command checks membership here before it touches a link, and the table is
        /// shared between the command handlers and those callbacks.
        /// </summary>
        private static ConcurrentDictionary<string, TELRELOR.DeviceCommunication.DataLink.IDiveComputerDataLink> _connectedComputers =
            new ConcurrentDictionary<string, TELRELOR.DeviceCommunication.DataLink.IDiveComputerDataLink>();

        /// <summary>
        /// Assigned once in Main with the pin callback of the chosen mode, so it is null until Main
        /// has picked a mode; the connect and protocols commands use it.
        /// </summary>
        private static Windows10DeviceConnector _connector;

        // 1 minute to enter pin
        private static int PAIRING_TIMEOUT_SECONDS = 60;

        /// <summary>
        /// Set only by the -j or --json flag in Main; every discovery handler reads it on each call
        /// to choose between a named JSON event and labelled text.
        /// </summary>
        private static bool JsonInterfaceEnabled;
        /// <summary>
        /// One-slot handoff between the pin command and the pin callbacks: the command writes it,
        /// and a waiting callback returns it and resets it to null, so each pin serves at most one
        /// pairing request. A pin entered while no pairing waits stays here and is taken by the
        /// next request without a prompt.
        /// </summary>
        private static string _userProvidedPin;

        /// <summary>
        /// Parses flags first and only then builds state. Any argument other than the four
        /// recognized spellings prints the argument help and exits, so an extra word ends the
        /// program at once. With no arguments, human mode is used.
        /// </summary>
        private static void Main(string[] args)
        {
            for (var argc = 0; argc < args.Length; ++argc)
            {
                var arg = args[argc];
                // ToLowerInvariant makes the flags case-insensitive, so -J and --JSON also match.
                switch (arg.ToLowerInvariant())
                {
                    case "--help":
                    case "-h":
                        PrintArgsHelp();
                        return;
                    case "--json":
                    case "-j":
                        JsonInterfaceEnabled = true;
                        break;
                    default:
                        PrintArgsHelp();
                        return;
                }
            }

            // Both branches subscribe the same four handlers before their loop starts, so a scan
            // started from the loop reports through them. The branches differ only in the pin
            // callback given to the connector and in which loop runs.
            if (JsonInterfaceEnabled)
            {
                // The JSON connector gets the callback that emits a pinrequest event instead of a
                // text prompt; the JSON pair command passes the same callback explicitly.
                _connector = new Windows10DeviceConnector(GetPinFromJsonFunc);
                // Jump into the Json loop
                _discoverer.OnDeviceDiscovered += DiscovererOnOnDeviceDiscovered;
                _discoverer.OnDeviceRemoved += DiscovererOnOnDeviceRemoved;
                _discoverer.OnDeviceUpdated += DiscovererOnOnDeviceUpdated;
                _discoverer.OnScanFinished += DiscovererOnOnScanFinished;
                // Blocks until quit or end of input; Main returns once this loop ends.
                JsonInterfaceLoop();
            }
            else
            {
                // Human mode uses the text-prompting pin callback, which waits for a pin command
                // typed into the same console.
                _connector = new Windows10DeviceConnector(GetPinFromHumanFunc);
                PrintHumanPreamble();
                _discoverer.OnDeviceDiscovered += DiscovererOnOnDeviceDiscovered;
                _discoverer.OnScanFinished += DiscovererOnOnScanFinished;
                _discoverer.OnDeviceRemoved += DiscovererOnOnDeviceRemoved;
                _discoverer.OnDeviceUpdated += DiscovererOnOnDeviceUpdated;
                HumanInterfaceLoop();
            }
        }

        /// <summary>
        /// Reads lines from standard input and hands each one to ExecuteCommand. That method is
        /// async void and is not awaited, so a command that awaits device work lets this loop read
        /// the next line, such as a pin typed while a pairing waits.
        /// </summary>
        private static void HumanInterfaceLoop()
        {
            Console.InputEncoding = System.Text.Encoding.UTF8;

            // Starts empty so the loop condition admits the first read.
            var input = string.Empty;
            // The loop ends after "quit" or "exit" has been passed to ExecuteCommand, which ignores both,
            // or at the end of input.
            while (!string.Equals(input, "quit", StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(input, "exit", StringComparison.OrdinalIgnoreCase))
            {
                input = Console.ReadLine();
                // ReadLine returns null once standard input is closed, for example when a piped
                // script ends; the check keeps that null from reaching Split in ExecuteCommand.
                if (input == null) break;
                ExecuteCommand(input);
            }
        }

        /// <summary>
        /// Reads one JSON object per line and dispatches each parsed command. Like the human loop,
        /// it does not wait for a command's async work, so replies carry receipt numbers. The quit
        /// test runs on the parsed name, which the parser lets through only when it is exactly
        /// lowercase quit.
        /// </summary>
        private static void JsonInterfaceLoop()
        {
            Console.InputEncoding = System.Text.Encoding.UTF8;
            // Declared outside the loop because the while condition reads it after each pass.
            BRIROZA_SCHEMA.Commands.Command command;
            do
            {
                var input = Console.ReadLine();
                // The end of input ends the loop. A null command means the parser has already
                // written its own error line, and the loop reads on.
                if (input == null) break;
                command = ParseJsonCommand(input);
                if (command != null) ExecuteJsonCommand(command);
            } while (command == null || !string.Equals(command.CommandName, "quit", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Parses in two passes: first into the base command type, just to read CommandName, then,
        /// for commands that carry arguments, again into the concrete type from the same text.
        /// Bare-name commands return the base object. On any failure it writes a CommandError line
        /// itself and returns null, so the loop needs no error handling. Names are matched
        /// case-sensitively here, so a name such as Quit gets error code 2 even though the executor
        /// lowercases names.
        /// </summary>
        private static BRIROZA_SCHEMA.Commands.Command ParseJsonCommand(string input)
        {
            BRIROZA_SCHEMA.Commands.Command baseCommand;
            try
            {
                // Any exception from the deserializer, such as one caused by a syntax error, leads
                // to error code 1 with the raw input echoed back in the message.
                baseCommand = JsonConvert.DeserializeObject<BRIROZA_SCHEMA.Commands.Command>(input);
            }
            catch (Exception ex)
            {
                var parseError = new BRIROZA_SCHEMA.Commands.CommandError
                {
                    ErrorCode = 1,
                    ErrorMessage = $"Malformed Command. Check Syntax: {input}"
                };
                Console.WriteLine(JsonConvert.SerializeObject(parseError));
                return null;
            }

            // Valid JSON that yields no object, such as the literal null, is reported with the
            // same code 1 as a syntax error.
            if (baseCommand == null)
            {
                var emptyError = new BRIROZA_SCHEMA.Commands.CommandError
                {
                    ErrorCode = 1,
                    ErrorMessage = $"Malformed Command. Check Syntax: {input}"
                };
                Console.WriteLine(JsonConvert.SerializeObject(emptyError));
                return null;
            }

            // Each name that has arguments has to map to its concrete type here. The matching case
            // in ExecuteJsonCommand casts with as and would get null from a plain base Command.
            switch (baseCommand.CommandName)
            {
                case "discover":
                case "devices":
                case "bondeddevices":
                case "stopscan":
                case "quit":
                case "version":
                    // These names need no arguments, so the base object from the first pass is
                    // enough.
                    return baseCommand;
                case "connect":
                    return ParseCommandWithArgs<BRIROZA_SCHEMA.Commands.ConnectCommand>(input);
                case "protocols":
                    return ParseCommandWithArgs<BRIROZA_SCHEMA.Commands.GetProtocolsCommand>(input);
                case "sendframe":
                    return ParseCommandWithArgs<BRIROZA_SCHEMA.Commands.SendFrameCommand>(input);
                case "readframe":
                    return ParseCommandWithArgs<BRIROZA_SCHEMA.Commands.ReadFrameCommand>(input);
                case "frames":
                    return ParseCommandWithArgs<BRIROZA_SCHEMA.Commands.GetFramesAvailableCommand>(input);
                case "disconnect":
                    return ParseCommandWithArgs<BRIROZA_SCHEMA.Commands.DisconnectCommand>(input);
                case "pair":
                    return ParseCommandWithArgs<BRIROZA_SCHEMA.Commands.PairCommand>(input);
                case "pin":
                    return ParseCommandWithArgs<BRIROZA_SCHEMA.Commands.PinCommand>(input);
                case "unpair":
                    return ParseCommandWithArgs<BRIROZA_SCHEMA.Commands.UnPairCommand>(input);
                case "scan":
                    return ParseCommandWithArgs<BRIROZA_SCHEMA.Commands.ScanCommand>(input);
                case "scantypes":
                    return baseCommand;
                // Unknown names get code 2, which keeps them apart from the code 1 used for parse
                // failures.
                default:
                    var error = new BRIROZA_SCHEMA.Commands.CommandError
                    {
                        ErrorCode = 2,
                        ErrorMessage = $"Unknown command: {baseCommand.CommandName}"
                    };
                    Console.WriteLine(JsonConvert.SerializeObject(error));
                    return null;
            }
        }

        /// <summary>
        /// Deserializes the whole line again as T so the argument fields are filled. It returns the
        /// base type so all of ParseJsonCommand's cases share one return type. A parse exception
        /// writes the same code 1 error as the first pass and yields null.
        /// </summary>
        private static BRIROZA_SCHEMA.Commands.Command ParseCommandWithArgs<T>(string input)
            where T : BRIROZA_SCHEMA.Commands.Command
        {
            BRIROZA_SCHEMA.Commands.Command concreteCommand;
            try
            {
                // This second pass reads fields the base type lacks, such as the DeviceID and
                // Timeout values the executor uses.
                concreteCommand = JsonConvert.DeserializeObject<T>(input);
            }
            catch (Exception ex)
            {
                var parseError = new BRIROZA_SCHEMA.Commands.CommandError
                {
                    ErrorCode = 1,
                    ErrorMessage = $"Malformed Command. Check Syntax: {input}"
                };
                Console.WriteLine(JsonConvert.SerializeObject(parseError));
                return null;
            }

            return concreteCommand;
        }

        /// <summary>
        /// Runs when the discoverer reports that a scan ended. In JSON mode the event args become
        /// the payload of a scanfinished event; otherwise they are serialized after a text label.
        /// The mode flag is read at each call, not fixed at subscription.
        /// </summary>
        private static void DiscovererOnOnScanFinished(object sender, TELRELOR.DeviceCommunication.Discovery.ScanFinishedEventArgs e)
        {
            if (JsonInterfaceEnabled)
            {
                var ev = new BRIROZA_SCHEMA.NamedEvent.NamedEventWithPayload<TELRELOR.DeviceCommunication.Discovery.ScanFinishedEventArgs>
                {
                    EventName = "scanfinished",
                    Payload = e
                };
                Console.WriteLine(JsonConvert.SerializeObject(ev));
            }
            else
            {
                Console.WriteLine($"Scan finished {JsonConvert.SerializeObject(e)}");
            }
        }

        /// <summary>
        /// Same pattern as the scan-finished handler, for a change to a device that was already
        /// reported, named deviceupdated.
        /// </summary>
        private static void DiscovererOnOnDeviceUpdated(object sender,
            BRIROZA_SCHEMA.DeviceCommunication.Discovery.DiscoveredDevice e)
        {
            if (JsonInterfaceEnabled)
            {
                var ev = new BRIROZA_SCHEMA.NamedEvent.NamedEventWithPayload<BRIROZA_SCHEMA.DeviceCommunication.Discovery.DiscoveredDevice>
                {
                    EventName = "deviceupdated",
                    Payload = e
                };
                Console.WriteLine(JsonConvert.SerializeObject(ev));
            }
            else
            {
                Console.WriteLine($"Updated: {JsonConvert.SerializeObject(e)}");
            }
        }

        /// <summary>
        /// Reports a device dropped from discovery as deviceremoved. It does not touch the
        /// connection table, which only the disconnect callbacks and connect change.
        /// </summary>
        private static void DiscovererOnOnDeviceRemoved(object sender,
            BRIROZA_SCHEMA.DeviceCommunication.Discovery.DiscoveredDevice e)
        {
            if (JsonInterfaceEnabled)
            {
                var ev = new BRIROZA_SCHEMA.NamedEvent.NamedEventWithPayload<BRIROZA_SCHEMA.DeviceCommunication.Discovery.DiscoveredDevice>
                {
                    EventName = "deviceremoved",
                    Payload = e
                };
                Console.WriteLine(JsonConvert.SerializeObject(ev));
            }
            else
            {
                Console.WriteLine($"Removed: {JsonConvert.SerializeObject(e)}");
            }
        }

        /// <summary>
        /// Reports each newly found device; the JSON and text forms carry the same serialized
        /// DiscoveredDevice.
        /// </summary>
        private static void DiscovererOnOnDeviceDiscovered(object sender,
            BRIROZA_SCHEMA.DeviceCommunication.Discovery.DiscoveredDevice e)
        {
            if (JsonInterfaceEnabled)
            {
                var ev = new BRIROZA_SCHEMA.NamedEvent.NamedEventWithPayload<BRIROZA_SCHEMA.DeviceCommunication.Discovery.DiscoveredDevice>
                {
                    EventName = "devicediscovered",
                    Payload = e
                };
                Console.WriteLine(JsonConvert.SerializeObject(ev));
            }
            else
            {
                Console.WriteLine($"Discovered: {JsonConvert.SerializeObject(e)}");
            }
        }

        /// <summary>
        /// Dispatches one human-mode line. The first space-separated word picks the command,
        /// case-insensitively, and the remaining words are positional arguments. Missing or
        /// unparsable arguments print that command's usage through PrintHelp instead of an error.
        /// Because the method is async void, it returns to the loop at its first pending await.
        /// </summary>
        private static async void ExecuteCommand(string input)
        {
            // Splitting on single spaces keeps empty tokens. For example, "connect  dev 1" with
            // two spaces gives the arguments "", "dev" and "1"; TryParse of "dev" then fails and
            // the usage is printed. An empty line gives the command "", which falls to the default
            // case.
            var tokens = input.Split(' ');
            var command = tokens.FirstOrDefault();
            var remainingTokens = input.Split(' ').Skip(1).ToArray();
            // Split always yields at least one element, so command is never null here.
            switch (command.ToLowerInvariant())
            {
                case "scantypes":
                    var scanTypesResult = await _discoverer.GetAvailableScanTypesAsync();
                    // Each scan type is printed on its own line as number:name, the number being
                    // the integer that the scan command takes.
                    var scanTypesStrings = scanTypesResult.AvailableScanTypes.Select(i =>
                        $"{i}:{ScanType.Stringify(i)}");
                    Console.WriteLine(string.Join("\n", scanTypesStrings));
                    break;
                case "exit":
                case "quit":
                    // handled in loop.
                    break;
                case "devices":
                    // Lists the open links from the connection table with only their id and
                    // connection type, not the link objects themselves.
                    var connectedComputers = _connectedComputers.Select(pair => new ConnectedComputer
                    {
                        ConnectionType = pair.Value.ConnectionType,
                        DeviceId = pair.Key
                    }).ToArray();
                    Console.WriteLine(JsonConvert.SerializeObject(connectedComputers));
                    break;
                case "bondeddevices":
                    // The bonded list is printed as returned, without the Success wrapper that
                    // JSON mode adds.
                    var bondedDevices = await _discoverer.GetBondedDevicesAsync();
                    Console.WriteLine(JsonConvert.SerializeObject(bondedDevices, Formatting.Indented));
                    break;
                case "scan":
                    // The scan argument is a scan-type integer, as listed by scantypes.
                    if (remainingTokens.Length < 1 || !int.TryParse(remainingTokens[0],out int scanType))
                    {
                        PrintHelp(command);
                        break;
                    }

                    // Only a failure is printed; devices found by the scan arrive later through
                    // the discovery event handlers.
                    var result = await _discoverer.ScanForDevicesAsync(scanType);
                    if (!result.Success)
                        Console.WriteLine($"Could not start scan:" + JsonConvert.SerializeObject(result));

                    break;
                case "stopscan":
                    var stopScanResult = await _discoverer.StopScanForDevicesAsync();
                    if (!stopScanResult.Success)
                        Console.WriteLine($"Could not stop scan:" + JsonConvert.SerializeObject(stopScanResult));
                    break;
                case "protocols":
                    // The arguments are deviceID then connectionType, so the integer is the second
                    // token.
                    if (remainingTokens.Length < 2 || !int.TryParse(remainingTokens[1], out int connectionType))
                    {
                        PrintHelp(command);
                        break;
                    }
                    // Check if valid connection type. Only Classic and BTLE are valid right now.
                    if (connectionType != ScanType.Classic && connectionType != ScanType.BTLE)
                    {
                         Console.WriteLine($"Invalid connection type:" + JsonConvert.SerializeObject(connectionType));
                         Console.WriteLine($"Valid connection types are : {ScanType.Classic} (Classic) or {ScanType.BTLE} (BTLE).");
                         break;
                    }
                    // Only reached for Classic or BTLE; the device id is passed exactly as typed.
                    var protocolResult = await _connector.GetAvailableConnectionProtocols(remainingTokens[0], connectionType);
                    Console.WriteLine(JsonConvert.SerializeObject(protocolResult));
                    break;
                case "connect":
                    // Same argument order as protocols; the parsed integer goes straight to the
                    // connector.
                    if (remainingTokens.Length < 2 || !int.TryParse(remainingTokens[1], out var connectionType2))
                    {
                        PrintHelp(command);
                        break;
                    }

                    // A second connect to an id already in the table does not reconnect. It
                    // reports success with the stored link's type and protocol, so the existing
                    // link keeps its single set of handlers.
                    if (_connectedComputers.ContainsKey(remainingTokens[0]))
                    {
                        var alreadyConnected = new BRIROZA_SCHEMA.DeviceCommunication.Connection.ConnectionResult
                        {
                            Success = true,
                            DeviceId = remainingTokens[0],
                            ConnectionType = _connectedComputers[remainingTokens[0]].ConnectionType,
                            ConnectionProtocol = _connectedComputers[remainingTokens[0]].ConnectionProtocol
                        };
                        Console.WriteLine("Already Connected:" + JsonConvert.SerializeObject(alreadyConnected));
                        break;
                    }

                    var connectResult =
                        await _connector.ConnectToDeviceAsync(remainingTokens[0], connectionType2);
                    // On failure nothing is stored, so the id stays free for another attempt.
                    if (connectResult.Success)
                    {
                        // The link is stored before its handlers are attached. The disconnect
                        // handler removes the entry by the id the link reports, after which a
                        // later connect to that id starts fresh.
                        _connectedComputers[remainingTokens[0]] = connectResult.DeviceConnection;
                        _connectedComputers[remainingTokens[0]].OnDeviceDisconnected += (sender, deviceId) =>
                        {
                            Console.WriteLine($"Disconnected:{deviceId}");
                            _connectedComputers.TryRemove(deviceId, out _);
                        };
                        _connectedComputers[remainingTokens[0]].OnFrameReady += (sender, eventArgs) => { };
                        // The printed result combines the typed id with the link's actual
                        // connection type and protocol.
                        var connectionResult = new BRIROZA_SCHEMA.DeviceCommunication.Connection.ConnectionResult
                        {
                            Success = connectResult.Success,
                            ErrorMessage = connectResult.ErrorMessage,
                            ErrorCode = connectResult.ErrorCode,
                            DeviceId = remainingTokens[0],
                            ConnectionType = connectResult.DeviceConnection.ConnectionType,
                            ConnectionProtocol = connectResult.DeviceConnection.ConnectionProtocol
                        };
                        Console.WriteLine($"Connected:" + JsonConvert.SerializeObject(connectionResult));
                    }
                    else
                    {
                        Console.WriteLine($"Could not connect:" + JsonConvert.SerializeObject(connectResult));
                    }

                    break;
                case "pair":
                    if (remainingTokens.Length < 2 || !int.TryParse(remainingTokens[1], out var connectionType3))
                    {
                        PrintHelp(command);
                        break;
                    }

                    // Pairing passes the human pin callback explicitly. That callback blocks while
                    // it polls for a pin, and the user answers with the pin command on a later
                    // line.
                    var pairResult =
                        await Windows10DevicePairing.PairDeviceAsync(remainingTokens[0], connectionType3,
                            GetPinFromHumanFunc);
                    if (!pairResult.Success)
                        Console.WriteLine($"Could not pair:" + JsonConvert.SerializeObject(pairResult));
                    else
                        Console.WriteLine($"Paired:" + JsonConvert.SerializeObject(pairResult));
                    break;
                case "pin":
                    if (remainingTokens.Length < 1)
                    { 
                        PrintHelp(command);
                        break;
                    }

                    // Only stores the pin; a pairing waiting in GetPinFromHumanFunc picks it up
                    // within about 100 ms and clears it. The message is printed whether or not a
                    // pairing is waiting.
                    _userProvidedPin = remainingTokens[0];
                    Console.WriteLine("Checking Pin. Please wait.");
                    break;
                case "unpair":
                    if (remainingTokens.Length < 2 || !int.TryParse(remainingTokens[1], out var connectionType4))
                    {
                        PrintHelp(command);
                        break;
                    }

                    var unPairResult =
                        await Windows10DevicePairing.UnpairAsync(remainingTokens[0], connectionType4);
                    if (!unPairResult.Success)
                        Console.WriteLine($"Could not unpair:" + JsonConvert.SerializeObject(unPairResult));
                    else
                        Console.WriteLine($"Unpaired:" + JsonConvert.SerializeObject(unPairResult));
                    break;
                case "disconnect":
                    if (remainingTokens.Length < 1)
                    {
                        PrintHelp(command);
                        break;
                    }

                    // Disconnect needs an entry in the table. The entry is removed by the
                    // disconnect callback attached at connect, not here, so "Disconnect sent"
                    // means only that the request went out.
                    if (!_connectedComputers.ContainsKey(remainingTokens[0]))
                    {
                        Console.WriteLine(
                            $"Could not disconnect: device [{remainingTokens[0]}] is not in the list of connected devices.");
                        break;
                    }

                    var disconnectResult = await _connectedComputers[remainingTokens[0]].Disconnect();
                    if (!disconnectResult.Success)
                        Console.WriteLine($"Could not disconnect:" + JsonConvert.SerializeObject(disconnectResult));
                    else
                        Console.WriteLine($"Disconnect sent:" + JsonConvert.SerializeObject(disconnectResult));
                    break;
                case "sendframe":
                    if (remainingTokens.Length < 2)
                    {
                        PrintHelp(command);
                        break;
                    }

                    if (!_connectedComputers.ContainsKey(remainingTokens[0]))
                    {
                        Console.WriteLine(
                            $"Could not send: device [{remainingTokens[0]}] is not in the list of connected devices.");
                        break;
                    }

                    // StringToByteArray reads fixed two-character pairs of hex digits, so an odd length
                    // or another character is rejected before the conversion. For example, "34f354"
                    // gives 3 bytes.
                    if (remainingTokens[1].Length % 2 != 0 || !remainingTokens[1].All(char.IsAsciiHexDigit))
                    {
                        Console.WriteLine("Frame data is invalid. Data must be hex digit pairs e.g., 34f354");
                        break;
                    }

                    var bytes = StringToByteArray(remainingTokens[1]);
                    var sendResult = await _connectedComputers[remainingTokens[0]].SendAsync(bytes);
                    if (!sendResult.Success)
                        Console.WriteLine($"Could not send:" + JsonConvert.SerializeObject(sendResult));
                    else
                        Console.WriteLine($"Sent:" + JsonConvert.SerializeObject(sendResult));
                    break;
                case "readframe":
                    // timeout_ms is the second token and goes to the link unchanged, in
                    // milliseconds.
                    if (remainingTokens.Length < 2 || !int.TryParse(remainingTokens[1], out var timeoutInMs))
                    {
                        PrintHelp(command);
                        break;
                    }

                    if (!_connectedComputers.ContainsKey(remainingTokens[0]))
                    {
                        Console.WriteLine(
                            $"Could not read: device [{remainingTokens[0]}] is not in the list of connected devices.");
                        break;
                    }

                    var readResult =
                        await _connectedComputers[remainingTokens[0]].readFrameAsync(timeoutInMs);
                    // A successful read prints the data as uppercase two-digit hex with no
                    // separators, the same form sendframe accepts; for example, bytes 0x0A and
                    // 0xFF print as read:0AFF.
                    if (!readResult.Success)
                        Console.WriteLine($"Could not read:" + JsonConvert.SerializeObject(readResult));
                    else
                        Console.WriteLine($"read:" + string.Join("", readResult.Data.Select(b => b.ToString("X2"))));
                    break;
                case "frames":
                    if (remainingTokens.Length < 1)
                    {
                        PrintHelp(command);
                        break;
                    }

                    if (!_connectedComputers.ContainsKey(remainingTokens[0]))
                    {
                        Console.WriteLine(
                            $"Device [{remainingTokens[0]}] is not in the list of connected devices.");
                        break;
                    }

                    // FramesReady is read straight from the link and is a count of unread frames,
                    // not their data.
                    Console.WriteLine(
                        $"Frames ready to read: {_connectedComputers[remainingTokens[0]].FramesReady}");
                    break;
                case "version":
                    // {2} interpolates the constant 2, giving "API Version 2"; the JSON version
                    // command and the preamble report the same number.
                    Console.WriteLine($"API Version {2}");
                    break;
                case "help":
                    // help with no argument passes an empty string, which PrintHelp sends to the
                    // generic list.
                    PrintHelp(remainingTokens.Length > 0 ? remainingTokens[0] : string.Empty);
                    break;
                default:
                    Console.WriteLine("Command not recognized.");
                    // The unrecognized first word goes to PrintHelp, which does not match it and
                    // so prints the generic list.
                    PrintHelp(command);
                    break;
            }
        }

        /// <summary>
        /// Pin callback for human mode, called by pairing with the device id. It prompts only if no
        /// pin is already stored. It then blocks the calling thread, checking the pin slot every
        /// 100 ms for up to PAIRING_TIMEOUT_SECONDS, which is about 600 checks at 60 seconds. A pin
        /// that is found is returned and cleared; on timeout it prints a message and returns null.
        /// </summary>
        private static string GetPinFromHumanFunc(string bluetoothId)
        {
            if(_userProvidedPin == null)
                Console.WriteLine($"Use the pin command to complete pairing for device {bluetoothId}.");

            var timer = DateTime.Now;
            while (DateTime.Now - timer < TimeSpan.FromSeconds(PAIRING_TIMEOUT_SECONDS))
            {
                // Waiting synchronously lets the callback keep its plain string return type; the
                // pin arrives from a pin command read by the input loop.
                Task.Delay(TimeSpan.FromMilliseconds(100)).Wait();
                if (_userProvidedPin != null)
                {
                    var pin = _userProvidedPin;
                    _userProvidedPin = null;
                    return pin;
                }
            }

            Console.WriteLine($"Timeout providing pin. Please try pairing again.");
            return null;
        }

        /// <summary>
        /// Runs a parsed command and replies through EmitJsonResponse with the request's receipt
        /// number. Each case that has arguments casts to the concrete type that ParseJsonCommand
        /// built for that name. Results from the discoverer, the connector and the links are passed
        /// through as payloads. pin and quit send no reply, and the not-connected errors of the
        /// data commands are written without the receipt envelope.
        /// </summary>
        private static async void ExecuteJsonCommand(BRIROZA_SCHEMA.Commands.Command command)
        {
            switch (command.CommandName.ToLowerInvariant())
            {
                case "scantypes":
                    var scanTypesResult = await _discoverer.GetAvailableScanTypesAsync();
                    EmitJsonResponse(command.ReceiptNumber, scanTypesResult);
                    break;
                case "devices":
                    var connectedComputers = _connectedComputers.Select(pair => new ConnectedComputer
                    {
                        ConnectionType = pair.Value.ConnectionType,
                        DeviceId = pair.Key
                    }).ToArray();
                    EmitJsonResponse(command.ReceiptNumber, connectedComputers);
                    break;
                case "bondeddevices":
                    // The wrapper is marked successful before the query runs, so the reply reports
                    // Success true together with the list that comes back.
                    var scanBondedResult =
                        new BRIROZA_SCHEMA.DeviceCommunication.Discovery.GetBondedDevicesResult
                        {
                            Success = true
                        };
                    var bondedDevices = await _discoverer.GetBondedDevicesAsync();
                    // ToArray turns the returned sequence into the array sent as the payload.
                    scanBondedResult.BondedDevices = bondedDevices.ToArray();
                    EmitJsonResponse(command.ReceiptNumber, scanBondedResult);
                    break;
                case "scan":
                    var scanCommand = command as BRIROZA_SCHEMA.Commands.ScanCommand;
                    // ConnectionType on the scan command is the scan-type integer passed to the
                    // discoverer.
                    var scanResult = await _discoverer.ScanForDevicesAsync(scanCommand.ConnectionType);
                    EmitJsonResponse(command.ReceiptNumber, scanResult);
                    break;
                case "stopscan":
                    var stopScanResult = await _discoverer.StopScanForDevicesAsync();
                    EmitJsonResponse(command.ReceiptNumber, stopScanResult);
                    break;
                case "connect":
                    var connectCommand = command as BRIROZA_SCHEMA.Commands.ConnectCommand;

                    var connectResult =
                        await _connector.ConnectToDeviceAsync(connectCommand.DeviceID, connectCommand.ConnectionType);

                    // The reply starts from the connect result's status and error fields. Type and
                    // protocol are added only on success, because DeviceConnection is read only in
                    // that branch.
                    var connectionResult = new BRIROZA_SCHEMA.DeviceCommunication.Connection.ConnectionResult
                    {
                        Success = connectResult.Success,
                        ErrorMessage = connectResult.ErrorMessage,
                        ErrorCode = connectResult.ErrorCode,
                        DeviceId = connectCommand.DeviceID,
                    };

                    if (connectResult.Success)
                    {
                        // There is no already-connected check here, so a connect for an id in the
                        // table replaces the stored link with the new one and attaches fresh
                        // handlers to it.
                        _connectedComputers[connectCommand.DeviceID] = connectResult.DeviceConnection;
                        // The disconnect handler emits devicedisconnected with the id the link
                        // reports, then drops that entry from the table.
                        _connectedComputers[connectCommand.DeviceID].OnDeviceDisconnected += (sender, deviceId) =>
                        {
                            var ev = new BRIROZA_SCHEMA.NamedEvent.NamedEventWithPayload<string>
                            {
                                EventName = "devicedisconnected",
                                Payload = deviceId
                            };
                            Console.WriteLine(JsonConvert.SerializeObject(ev));
                            _connectedComputers.TryRemove(deviceId, out _);
                        };
                        // frameready carries the id from the connect command, captured by the
                        // lambda, so the caller knows which device to read; the frame itself is
                        // fetched with readframe.
                        _connectedComputers[connectCommand.DeviceID].OnFrameReady += (sender, eventArgs) =>
                        {
                            var ev = new BRIROZA_SCHEMA.NamedEvent.NamedEventWithPayload<string>
                            {
                                EventName = "frameready",
                                Payload = connectCommand.DeviceID
                            };
                            Console.WriteLine(JsonConvert.SerializeObject(ev));
                        };

                        connectionResult.ConnectionType = connectResult.DeviceConnection.ConnectionType;
                        connectionResult.ConnectionProtocol = connectResult.DeviceConnection.ConnectionProtocol;
                    }

                    // The reply is sent on failure too, carrying the connector's error message and
                    // code.
                    EmitJsonResponse(command.ReceiptNumber, connectionResult);
                    break;
                case "pair":
                    var pairCommand = command as BRIROZA_SCHEMA.Commands.PairCommand;
                    var pairResult =
                        await Windows10DevicePairing.PairDeviceAsync(pairCommand.DeviceID, pairCommand.ConnectionType,
                            GetPinFromJsonFunc);
                    EmitJsonResponse(command.ReceiptNumber, pairResult);
                    break;
                case "unpair":
                    var unpairCommand = command as BRIROZA_SCHEMA.Commands.UnPairCommand;
                    var unpairResult =
                        await Windows10DevicePairing.UnpairAsync(unpairCommand.DeviceID,
                            unpairCommand.ConnectionType);
                    EmitJsonResponse(command.ReceiptNumber, unpairResult);
                    break;
                case "protocols":
                    var protocolsCommand = command as BRIROZA_SCHEMA.Commands.GetProtocolsCommand;
                    var getProtocolResult = await _connector.GetAvailableConnectionProtocols(protocolsCommand.DeviceID, protocolsCommand.ConnectionType);
                    EmitJsonResponse(command.ReceiptNumber, getProtocolResult);
                    break;
                case "disconnect":
                    var disconnectCommand = command as BRIROZA_SCHEMA.Commands.DisconnectCommand;
                    // A missing id gets a failure result written directly, without a receipt
                    // number; the same code, -4919, is used by all four not-connected checks.
                    if (!_connectedComputers.ContainsKey(disconnectCommand.DeviceID))
                    {
                        Console.WriteLine(JsonConvert.SerializeObject(
                            new TELRELOR.DeviceCommunication.Discovery.DisconnectFromDiveComputerResult
                            {
                                ErrorMessage = "Device is not in the list of connected dive computers",
                                Success = false,
                                ErrorCode = -4919
                            }
                        ));
                        break;
                    }

                    var disconnectResult =
                        await _connectedComputers[disconnectCommand.DeviceID].Disconnect();
                    // Only the request is reported here; the table entry goes when the link's
                    // disconnect callback fires.
                    EmitJsonResponse(command.ReceiptNumber, disconnectResult);
                    break;
                case "sendframe":
                    var sendFrameCommand = command as BRIROZA_SCHEMA.Commands.SendFrameCommand;
                    if (!_connectedComputers.ContainsKey(sendFrameCommand.DeviceID))
                    {
                        Console.WriteLine(JsonConvert.SerializeObject(
                            new BRIROZA_SCHEMA.DeviceCommunication.DataLink.DataLinkSendResult()
                            {
                                ErrorMessage = "Device is not in the list of connected dive computers",
                                Success = false,
                                ErrorCode = -4919
                            }
                        ));
                        break;
                    }

                    // The Data field of the deserialized command goes to the link as is.
                    var sendResult = await _connectedComputers[sendFrameCommand.DeviceID]
                        .SendAsync(sendFrameCommand.Data);
                    EmitJsonResponse(command.ReceiptNumber, sendResult);

                    break;
                case "readframe":
                    var readFrameCommand = command as BRIROZA_SCHEMA.Commands.ReadFrameCommand;
                    if (!_connectedComputers.ContainsKey(readFrameCommand.DeviceID))
                    {
                        Console.WriteLine(JsonConvert.SerializeObject(new BRIROZA_SCHEMA.DeviceCommunication.DataLink.DataLinkSendResult()
                            {
                                ErrorMessage = "Device is not in the list of connected dive computers",
                                Success = false,
                                ErrorCode = -4919
                            }
                        ));
                        break;
                    }

                    // The Timeout field from the command is passed to the link unchanged.
                    var readResult =
                        await _connectedComputers[readFrameCommand.DeviceID].readFrameAsync(readFrameCommand.Timeout);
                    EmitJsonResponse(command.ReceiptNumber, readResult);

                    break;
                case "frames":
                    var framesAvailableCommand = command as BRIROZA_SCHEMA.Commands.GetFramesAvailableCommand;
                    if (!_connectedComputers.ContainsKey(framesAvailableCommand.DeviceID))
                    {
                        Console.WriteLine(JsonConvert.SerializeObject(new BRIROZA_SCHEMA.DeviceCommunication.DataLink.DataLinkSendResult()
                            {
                                ErrorMessage = "Device is not in the list of connected dive computers",
                                Success = false,
                                ErrorCode = -4919
                            }
                        ));
                        break;
                    }

                    // The frame count is wrapped in an int read result marked successful.
                    EmitJsonResponse(command.ReceiptNumber, new BRIROZA_SCHEMA.DeviceCommunication.DataLink.DataLinkReadResult<int>()
                    {
                        Success = true,
                        Data = _connectedComputers[framesAvailableCommand.DeviceID].FramesReady
                    });

                    break;
                case "pin":
                    var pinCommand = command as BRIROZA_SCHEMA.Commands.PinCommand;
                    // Stores the pin for a waiting GetPinFromJsonFunc; no reply is emitted for
                    // pin.
                    _userProvidedPin = pinCommand.Pin;
                    break;
                case "version":
                    // The payload is the bare integer 2.
                    EmitJsonResponse(command.ReceiptNumber, 2);
                    break;
                case "quit":
                    // handled up the chain.
                    break;
                default:
                    var error = new BRIROZA_SCHEMA.Commands.CommandError
                    {
                        ErrorCode = 2,
                        ErrorMessage = $"Unknown command: {command.CommandName}"
                    };
                    EmitJsonResponse(command.ReceiptNumber, error);
                    break;
            }
        }

        /// <summary>
        /// JSON-mode counterpart of GetPinFromHumanFunc. It emits a pinrequest event with the
        /// device id unless a pin is already stored, then polls the same slot every 100 ms for up
        /// to PAIRING_TIMEOUT_SECONDS. It returns and clears the first pin it sees, or returns null
        /// on timeout without writing anything.
        /// </summary>
        private static string GetPinFromJsonFunc(string deviceId)
        {
            if(_userProvidedPin == null)
            {
                var pinRequest = new BRIROZA_SCHEMA.NamedEvent.NamedEventWithPayload<string>
                {
                    EventName = "pinrequest",
                    Payload = deviceId
                };
                Console.WriteLine(JsonConvert.SerializeObject(pinRequest));
            }

            var timer = DateTime.Now;
            while (DateTime.Now - timer < TimeSpan.FromSeconds(PAIRING_TIMEOUT_SECONDS))
            {
                Task.Delay(TimeSpan.FromMilliseconds(100)).Wait();
                if (_userProvidedPin != null)
                {
                    var pin = _userProvidedPin;
                    _userProvidedPin = null;
                    return pin;
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps any payload with the request's receipt number and writes it as one JSON line.
        /// Callers match replies by this number, since the loop never waits for ExecuteJsonCommand
        /// and replies may come after later commands.
        /// </summary>
        private static void EmitJsonResponse<T>(int receiptNumber, T payload)
        {
            var pairResult = new BRIROZA_SCHEMA.Commands.CommandResponseWithPayload<T>
            {
                ReceiptNumber = receiptNumber,
                Payload = payload
            };
            Console.WriteLine(JsonConvert.SerializeObject(pairResult));
        }

        /// <summary>
        /// Converts hex text by taking the even indices 0, 2, 4 and so on, and parsing each
        /// two-character substring in base 16, case-insensitively. For "0aFF" that gives "0a" and
        /// "FF", so the bytes 0x0A and 0xFF. An odd length makes the last Substring run past the
        /// end and throw, so callers such as sendframe check the length first.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                .ToArray();
        }

        /// <summary>
        /// Prints the usage line and a tab-indented description for one command name, matched
        /// case-insensitively. Any other name, including the empty string, prints the grouped list
        /// from PrintGenericHelp. ExecuteCommand calls it whenever arguments are missing or fail to
        /// parse.
        /// </summary>
        private static void PrintHelp(string command)
        {
            switch (command.ToLowerInvariant())
            {
                case "scantypes":
                    Console.WriteLine("scantypes");
                    Console.WriteLine("\tReturns available Bluetooth scan types. No arguments");
                    break;
                case "protocols":
                    Console.WriteLine("protocols deviceID connectionType");
                    Console.WriteLine("\tReturns a list of the protocols that are available on this dc.");
                    // The protocol numbers are the enum values cast to int, so the text follows
                    // the DeviceConnectionProtocol definition.
                    Console.WriteLine(
                        $"\tProtocols can be {(int) DeviceConnectionProtocol.DiveCAN} (DiveCAN), {(int) DeviceConnectionProtocol.PCHMP} (PCHMP) or {(int) DeviceConnectionProtocol.Unknown} (Unknown)");
                    break;
                case "scan":
                    Console.WriteLine("scan scanType");
                    Console.WriteLine("\tScans for devices using the specified scan type (integer)");
                    break;
                case "stopscan":
                    Console.WriteLine("stopscan");
                    Console.WriteLine("\tStops the scan in progress.");
                    break;
                case "bondeddevices":
                    Console.WriteLine("bondeddevices");
                    Console.WriteLine("\tReturns all devices that are bonded with this machine");
                    break;
                case "connect":
                    Console.WriteLine("connect deviceID connectionType");
                    Console.WriteLine("\tConnects to the specified device.");
                    break;
                case "devices":
                    Console.WriteLine("devices");
                    Console.WriteLine("\tPrints the list of currently connected computers.");
                    break;
                case "pair":
                    Console.WriteLine("pair deviceID connectionType");
                    Console.WriteLine("\tpairs the specified device.");
                    break;
                case "pin":
                    Console.WriteLine("pin pin_number");
                    Console.WriteLine("\ttells the pairing system to use the specified pin (once only). Currently supported for BTLE only.");
                    break;
                case "unpair":
                    Console.WriteLine("unpair deviceID connectionType");
                    Console.WriteLine("\tunpairs the specified device.");
                    break;
                case "disconnect":
                    Console.WriteLine("disconnect deviceID");
                    Console.WriteLine("\tdisconnects from the specified device.");
                    break;
                case "sendframe":
                    Console.WriteLine("sendframe deviceID bytes");
                    Console.WriteLine("\tsends bytes to the specified device.");
                    Console.WriteLine("\tNote that the byte format requires two hex characters per byte.");
                    Console.WriteLine("\tBytes will be chunked if needed (but not SLIP encoded) before sending.");
                    break;
                case "frames":
                    Console.WriteLine("frames deviceID ");
                    Console.WriteLine(
                        "\treturns the number of frames that the device has sent that have not yet been read.");
                    break;
                case "readframe":
                    Console.WriteLine("readframe deviceID timeout_ms");
                    Console.WriteLine("\treads bytes from the specified device.");
                    Console.WriteLine("\tTimeout will occur if the device has not sent bytes before timeout_ms elapses.");
                    Console.WriteLine(
                        "\tBytes will dechunked if needed, but will not be slip decoded before writing to screen.");
                    break;
                case "help":
                    Console.WriteLine("help [command]");
                    Console.WriteLine("\tPrints useful help messages");
                    break;
                case "quit":
                    Console.WriteLine("quit");
                    Console.WriteLine("\tQuits the program");
                    break;
                default:
                    PrintGenericHelp();
                    break;
            }
        }

        /// <summary>
        /// Lists the command names grouped by area, with quit set apart at the end; per-command
        /// details come from help commandName.
        /// </summary>
        private static void PrintGenericHelp()
        {
            Console.WriteLine("-=-=-=Help-=-=-=-");
            Console.WriteLine("Available Commands: (type help commandName for more info)");
            Console.WriteLine();
            Console.WriteLine("Discovery");
            Console.WriteLine("\tscantypes");
            Console.WriteLine("\tscan");
            Console.WriteLine("\tstopscan");
            Console.WriteLine("\tbondeddevices");
            Console.WriteLine("Connection");
            Console.WriteLine("\tprotocols");
            Console.WriteLine("\tconnect");
            Console.WriteLine("DataLink");
            Console.WriteLine("\tsendframe");
            Console.WriteLine("\tframes");
            Console.WriteLine("\treadframe");
            Console.WriteLine("\tdisconnect");
            Console.WriteLine("Pairing");
            Console.WriteLine("\tpair");
            Console.WriteLine("\tpin");
            Console.WriteLine("\tunpair");
            Console.WriteLine();
            Console.WriteLine("\tquit");
        }

        /// <summary>
        /// Command-line usage; Main prints it for -h and for any unrecognized argument, and then
        /// returns.
        /// </summary>
        private static void PrintArgsHelp()
        {
            Console.WriteLine("BriroZa [-h|--help] [-j|--json]");
            Console.WriteLine("\t-h or --help: prints argument help (which you are reading now), then exits");
            Console.WriteLine(
                "\t-j or --json: switches input/output mode from human readable to Json object passing. Used for calling by script/program.");
        }

        /// <summary>
        /// Printed once before the human loop starts; it states the same API number, 2, as the
        /// version command.
        /// </summary>
        private static void PrintHumanPreamble()
        {
            Console.WriteLine(
                $"Tordefen Device Console (API {2}). Type help for more information.");
        }
    }
}
