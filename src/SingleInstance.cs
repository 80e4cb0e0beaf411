using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Godot;

namespace Elvidor;

/// <summary>One window per copy: a second start of the same copy brings the first to the front and quits.</summary>
public static class SingleInstance
{
    /// <summary>The copies this process answers for, by pipe name.</summary>
    private static readonly HashSet<string> answering = new();

    /// <summary>True when another process runs this copy and was told to come to the front.</summary>
    public static bool ActivateOther()
    {
        // Named after the launcher's folder, so copies in other folders never meet.
        var name = "elvidor-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(SelfUpdate.Folder)))[..16];
        if (answering.Contains(name)) return false;
        try
        {
            using var other = new NamedPipeClientStream(".", name, PipeDirection.Out);
            other.Connect(500);
            other.WriteByte(1);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException) { } // nobody answers: this one will
        answering.Add(name);
        _ = AnswerAsync(name);
        return false;
    }

    /// <summary>Started on the engine's thread, so each knock is answered there.</summary>
    private static async Task AnswerAsync(string name)
    {
        while (true)
        {
            await using var pipe = new NamedPipeServerStream(name, PipeDirection.In,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            DisplayServer.WindowMoveToForeground();
        }
    }
}
