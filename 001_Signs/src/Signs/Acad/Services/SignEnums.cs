namespace Signs.Acad.Services;

/// <summary>Способ крепления знака.</summary>
public enum SignMount
{
    /// <summary>
    /// MountName treats any value other than Support or Post as facade.
    /// </summary>
    Post = 0,
    Support = 1,
    Facade = 2,
}

/// <summary>Вид знака в чертеже: проектируемый, существующий или временный.</summary>
public enum SignStatus
{
    Project = 0,
    Existing = 1,
    Temporary = 2,
}
