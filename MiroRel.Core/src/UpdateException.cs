using System;

namespace MiroRel.Core
{
/// <summary>
/// Fallo de la actualización, con su tipo.
/// </summary>
public sealed class UpdateException : Exception
{
    /// <summary>Tipo de fallo; "server" por defecto.</summary>
    public string Kind { get; private set; }
    /// <summary>
    /// Constructors without a kind set "server", so Kind is never left unset by them.
    /// </summary>
    public UpdateException(string message) : base(message) { Kind = "server"; }
    public UpdateException(string message, Exception inner) : base(message, inner) { Kind = "server"; }
    /// <summary>Un fallo con su tipo.</summary>
    public UpdateException(string message, string kind, Exception inner = null) : base(message, inner)
    {
        // The kind is stored as given; a null kind stays null and is not replaced by "server".
        Kind = kind;
    }
}
}
