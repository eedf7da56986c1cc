namespace UnityEngine.Rendering
{
}
