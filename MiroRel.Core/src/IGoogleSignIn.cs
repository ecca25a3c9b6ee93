using System;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRel.Core
{
    /// <summary>Consigue un id_token de Google abriendo el navegador con openBrowser. Falla con
    /// GoogleSignInException u OperationCanceledException.</summary>
    public interface IGoogleSignIn
    {
        Task<string> GetIdTokenAsync(Action<string> openBrowser, CancellationToken ct);
    }
}
