/// <summary>
/// Marks a type as serializable where the platform provides no such attribute.
/// </summary>
internal class SerializableAttribute : System.Attribute
{
}
