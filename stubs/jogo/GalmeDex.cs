// Substituto (stand-in) do jogo GalmeDex, que não há aqui: recebe o que Play passa (GalmeDex -userdir="…" e o que
// --jogo-args acrescenta), escreve <userdir>/Saved/Logs/GalmeDex.log como o jogo escreveria e sai.
// Com -queda, registra uma queda e sai com código 3.
using System;
using System.IO;
using System.Linq;

static class Jogo
{
    static int Main(string[] args)
    {
        string userDir = args.Where(a => a.StartsWith("-userdir=")).Select(a => a.Substring(9).Trim('"')).FirstOrDefault() ?? ".";
        bool crash = args.Contains("-queda");
        string logs = Path.Combine(userDir, "Saved", "Logs");
        Directory.CreateDirectory(logs);
        File.WriteAllText(Path.Combine(logs, "GalmeDex.log"), "LogInit: GalmeDex (substituto)\n"
            + (crash ? "LogWindows: Error: Fatal error: queda pedida com -queda\n" : "GEO_SAIDA pedida\n"));
        return crash ? 3 : 0;
    }
}
