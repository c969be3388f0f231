namespace EldaTia
{
    /// <summary>How the account was registered: by e-mail or through QQ.</summary>
    public enum UserType
    {
        torretro,
        qq
    }
}
