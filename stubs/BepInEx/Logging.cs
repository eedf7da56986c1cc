namespace BepInEx.Logging
{
    public partial class ManualLogSource { }
}
