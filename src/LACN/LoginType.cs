namespace LACN
{
    /// <summary>
    /// The credentials a send mode needs.
    /// </summary>
    public enum LoginType
    {
        None,
        UsernamePassword,
        PasswordOnly
    }
}
