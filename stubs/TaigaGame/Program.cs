// Stand-in for the game client "Taiga MMO.exe": it reads the taiga-client.json that the launcher
// writes beside it, prints what it found and writes the same line to stand-in-started.txt beside
// itself, so that a run or a test can see that it was started and with what. Nothing more.
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TaigaGame;

internal static class Program
{
    private static int Main()
    {
        string folder = AppContext.BaseDirectory;
        using var stream = File.OpenRead(Path.Combine(folder, "taiga-client.json"));
        var config = (ClientConfig)new DataContractJsonSerializer(typeof(ClientConfig)).ReadObject(stream);
        string line = $"Taiga MMO stand-in: backend {config.BackendBaseUrl}, server {config.ServerAddress}:{config.ServerPort}, channel {config.ReleaseChannel}";
        Console.WriteLine(line);
        File.WriteAllText(Path.Combine(folder, "stand-in-started.txt"), line + Environment.NewLine);
        return 0;
    }

    [DataContract]
    private sealed class ClientConfig
    {
        [DataMember(Name = "backendBaseUrl")] public string BackendBaseUrl { get; set; } = "";
        [DataMember(Name = "serverAddress")] public string ServerAddress { get; set; } = "";
        [DataMember(Name = "serverPort")] public int ServerPort { get; set; }
        [DataMember(Name = "releaseChannel")] public string ReleaseChannel { get; set; } = "";
    }
}
