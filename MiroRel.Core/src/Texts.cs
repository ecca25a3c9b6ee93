namespace MiroRel.Core
{
/// <summary>
/// Each property calls I18n.T on every read rather than caching, so callers always get the current
/// lookup.
/// </summary>
public static class Texts
{
    /// <summary>Sin respuesta del servidor.</summary>
    public static string Network { get { return I18n.T("native.network"); } }
    /// <summary>El servidor contestó, pero no con una respuesta de la API.</summary>
    public static string BadReply { get { return I18n.T("native.bad_reply"); } }
    /// <summary>Error sin mensaje propio.</summary>
    public static string Generic { get { return I18n.T("native.generic"); } }
    public static string UpdateRequired { get { return I18n.T("native.update_required"); } }
}
}
