namespace ValroLor
{
    /// <summary>
    /// The interface languages, numbered as L.Cur and L.Codes number them.
    /// </summary>
    internal enum KKLanguage { EN = 0, FR = 1, ES = 2, DE = 3, ZH = 4, PT = 5, AR = 6 }
}
