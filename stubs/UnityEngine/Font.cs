namespace UnityEngine
{
    public partial class Font : Object { }
    public partial struct CharacterInfo { }
    public enum HorizontalWrapMode { }
    public enum VerticalWrapMode { }
}
