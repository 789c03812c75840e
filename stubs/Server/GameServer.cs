/*
 * Stand-in for the game's server, not a rebuild of it (no flight model, no hits): gives ids, spawns
 * named players everywhere, echoes input as processedInput, and sends every client each typed line:
 * a message's name, then its fields. Started as `dotnet run --project stubs/Server -- PORT`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RiptideNetworking;
using UnityEngine;

public static class GameServer
{
    static readonly Dictionary<string, string> formats = new Dictionary<string, string>
    {
        ["playerSpawned"] = "ushort string bool Vector3",
        ["playerMovement"] = "ushort Vector3 Quaternion",
        ["playerStatus"] = "ushort float float float float Vector3",
        ["explosion"] = "Vector3",
        ["processedInput"] = "ushort float float float float bool",
        ["tracerRequest"] = "Vector3 Quaternion float float",
    };
    static readonly Dictionary<ushort, (string name, bool team)> players = new Dictionary<ushort, (string, bool)>();

    public static Server Server { get; private set; }

    public static void Main(string[] args)
    {
        Start(ushort.Parse(args[0]));
        Console.WriteLine($"listening on 127.0.0.1:{args[0]}");
        var lines = new ConcurrentQueue<string>();
        Task.Run(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
            lines.Enqueue(null);
        });
        while (true)
        {
            Server.Tick();
            while (lines.TryDequeue(out var line))
            {
                if (line == null)
                {
                    Server.Stop();
                    return;
                }
                Command(line);
            }
            Thread.Sleep(10);
        }
    }

    public static void Start(ushort port)
    {
        players.Clear();
        Server = new Server();
        Server.ClientDisconnected += (sender, e) => players.Remove(e.Id);
        Server.Start(port);
    }

    // Sends one typed message to every client, or says what it expected.
    public static void Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !formats.TryGetValue(words[0], out var format))
        {
            Console.WriteLine($"expected one of: {string.Join(", ", formats.Keys)}");
            return;
        }
        var message = Message.Create(MessageSendMode.reliable, Enum.Parse<ServerToClientId>(words[0]));
        int next = 1;
        float Float() => float.Parse(words[next++], CultureInfo.InvariantCulture);
        try
        {
            foreach (var field in format.Split(' '))
            {
                switch (field)
                {
                    case "ushort": message.AddUShort(ushort.Parse(words[next++])); break;
                    case "string": message.AddString(words[next++]); break;
                    case "bool": message.AddBool(bool.Parse(words[next++])); break;
                    case "float": message.AddFloat(Float()); break;
                    case "Vector3": message.AddVector3(new Vector3(Float(), Float(), Float())); break;
                    case "Quaternion": message.AddQuaternion(new Quaternion(Float(), Float(), Float(), Float())); break;
                }
            }
            if (next != words.Length) throw new FormatException();
        }
        catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
        {
            Console.WriteLine($"expected: {words[0]} {format}");
            return;
        }
        Server.SendToAll(message);
    }

    static Message Spawned(ushort id, string name, bool team) =>
        Message.Create(MessageSendMode.reliable, ServerToClientId.playerSpawned).AddUShort(id).AddString(name).AddBool(team).AddVector3(new Vector3(10 * id, 0, 100));

    [MessageHandler((ushort)ClientToServerId.name)]
    static void PlayerName(ushort fromClientId, Message message)
    {
        foreach (var player in players) Server.Send(Spawned(player.Key, player.Value.name, player.Value.team), fromClientId);
        players[fromClientId] = (message.GetString(), message.GetBool());
        Server.SendToAll(Spawned(fromClientId, players[fromClientId].name, players[fromClientId].team));
    }

    [MessageHandler((ushort)ClientToServerId.input)]
    static void PlayerInput(ushort fromClientId, Message message)
    {
        var processed = Message.Create(MessageSendMode.unreliable, ServerToClientId.processedInput).AddUShort(fromClientId);
        for (int i = 0; i < 4; i++) processed.AddFloat(message.GetFloat());
        Server.SendToAll(processed.AddBool(message.GetFloat() != 0));
    }
}
