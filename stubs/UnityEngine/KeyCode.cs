namespace UnityEngine
{
    public enum KeyCode { }
}
