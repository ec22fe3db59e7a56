using System;

namespace Launchie {
    /// <summary>
    /// Recebe o resultado de uma tarefa (Check, Download, Extract).
    /// </summary>
    public delegate void CraftyDelegate(CraftyResult result);

    /// <summary>
    /// Recebe o progresso atual em porcentagem.
    /// </summary>
    public delegate void OnProgress(double progress);

    /// <summary>
    /// Chamado ao fim de uma tarefa.
    /// </summary>
    public delegate void OnDone();

    /// <summary>
    /// Chamado quando o tempo máximo de requisição se esgota.
    /// </summary>
    public delegate void OnTimeout();

    /// <summary>
    /// Recebe o erro ocorrido.
    /// </summary>
    public delegate void OnError(Exception e);
}
