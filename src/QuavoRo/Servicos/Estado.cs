using System.IO;

namespace QuavoRo.Servicos;

/// <summary>O que o motor diz do jogo: se ele responde e as peles-base por tom.</summary>
public static class Estado
{
    /// <summary>Raised after each check of the engine.</summary>
    public static event Action? Mudou;

    /// <summary>True once the engine answered the last check.</summary>
    public static bool MotorOk { get; private set; }

    private static string? _tons;
    private static readonly Dictionary<int, Imagem> Cache = [];

    /// <summary>Runs the engine's estado command, keeping its tones folder, then raises Mudou.</summary>
    public static async Task CarregarAsync()
    {
        try
        {
            var r = await Motor.RodarAsync("estado", new { fm = Jogo.PastaFm });
            _tons = (string?)r?["tons"];
            lock (Cache) Cache.Clear();
            MotorOk = true;
        }
        catch (Exception ex)
        {
            MotorOk = false;
            LogApp.Registrar($"engine check failed: {ex.Message}");
        }
        Mudou?.Invoke();
    }

    /// <summary>The base skin of a tone (1.png … 20.png of the tones folder), cached per tone.</summary>
    public static Imagem Tom(int n)
    {
        lock (Cache)
        {
            if (!Cache.TryGetValue(n, out var im))
                Cache[n] = im = Pacote.Decodificar(File.ReadAllBytes(Path.Combine(_tons ?? throw new DirectoryNotFoundException("tons"), $"{n}.png")));
            return im;
        }
    }
}
