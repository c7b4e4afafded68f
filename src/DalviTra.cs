/*
 * Declares shared constants, the enums for icons, dialog kinds, screen modes and stages, and an
 * interface for painting a background; none of it runs by itself, it only gives other code fixed
 * values and a contract.
 */
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Media;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace WellaBex.Launcher
{
    static class Config
    {
        public const string SitePadrao  = "https://jogo.example";
        public const string Descoberta  = "https://raw.githubusercontent.com/exemplo-usuario/descoberta-servidor/main/servidor.json";
        public const string Versao      = "0.065";
    }

    /// <summary>
    /// Nenhum comes first, so it is value 0 and the default of any unset Icone.
    /// </summary>
    enum Icone { Nenhum, SetaEsquerda, SetaDireita, Minimizar, Fechar, Som, Mudo, Recarregar, Jogar, Hora }

    enum TipoDialogo { Aviso, Pergunta, Erro }

    enum ModoTela { Instalar, Desinstalar }

    /// <summary>
    /// Etapa is the only public type here; the other types default to internal.
    /// </summary>
    public enum Etapa { Verificando, Baixando, Pronto, SemRede, Manutencao, VersaoNova, JogoAberto, Erro }

    // A imagem de fundo: cada tela pinta a propria.
    interface IFundo
    {
        void PintarFundo(Graphics g, Rectangle area);
    }
}
