namespace LACN
{
    /// <summary>
    /// Whether the patients' privacy level is taken into account when collecting them:
    /// Considera keeps every patient, Rispetta only those with full consent.
    /// </summary>
    public enum PrivacyType
    {
        Considera,
        Rispetta
    }
}
