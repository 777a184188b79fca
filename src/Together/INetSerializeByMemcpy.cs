namespace Together;

/// <summary>A plain struct sent as its bytes (Put / Get of MyLiteNetLibExtensions): both ends share its layout.</summary>
public interface INetSerializeByMemcpy
{
}
