/*
 * Contract for turning any object into an indented serialized form returned as bytes.
 */
namespace Common
{
	public interface IIndentedSerializer
	{
		byte[] SerializeIndented( object data );
	}
}
