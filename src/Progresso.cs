using System;

namespace WellaBex.Launcher
{
    /// <summary>Estado da jogada vindo do pipeline.</summary>
    public sealed class Progresso
    {
        public Etapa Etapa;
        public string Texto = "", Detalhe = "";
        // Chave de Idioma + argumentos: com chave, o texto é traduzido no idioma atual a cada leitura.
        public string ChaveTexto, ChaveDetalhe;
        public object[] VarsTexto = new object[0], VarsDetalhe = new object[0];
        /// <summary>
        /// Any value from 0 upward is a fraction of the work done.
        /// </summary>
        public double Fracao = -1;           // -1 == indeterminada
        public bool PodeJogar;
        public bool PrimeiraInstalacao;
        /// <summary>
        /// When a key is set it takes precedence over Texto and is translated on every read, so a
        /// language change is reflected.
        /// </summary>
        public string TextoAtual { get { return ChaveTexto == null ? Texto : Idioma.T(ChaveTexto, VarsTexto); } }
        public string DetalheAtual { get { return ChaveDetalhe == null ? Detalhe : Idioma.T(ChaveDetalhe, VarsDetalhe); } }
    }

    /// <summary>Falha da jogada, já com mensagem própria da etapa.</summary>
    public sealed class FalhaAtualizacao : Exception
    {
        public readonly Etapa Etapa;
        public readonly string Chave;
        public readonly object[] Vars;
        /// <summary>
        /// The message is fixed in the language active at construction. Chave and Vars are kept so
        /// it can be translated again later.
        /// </summary>
        public FalhaAtualizacao(Etapa etapa, string chave, params object[] vars) : base(Idioma.T(chave, vars)) { Etapa = etapa; Chave = chave; Vars = vars; }
    }
}
