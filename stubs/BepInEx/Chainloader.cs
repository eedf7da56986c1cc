namespace BepInEx.Bootstrap
{
    public static partial class Chainloader { }
}
