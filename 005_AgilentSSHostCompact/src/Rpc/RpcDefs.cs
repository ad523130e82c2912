/*
 * Wire constants for the RPC protocol: identifiers that open call and response headers, and tags
 * that type each parameter.
 */
namespace Agilent.SS.Host.Compact.Rpc
{
  internal class RpcDefs
	{
    public const uint BLOCK_ID_FUNC_CALL = 0x1CDE1234;
    public const uint BLOCK_ID_FUNC_RESP = 0x1CDE1235;

    public const short PARAM_TYPE_BYTE      = 0x1001;
    public const short PARAM_TYPE_BOOL      = 0x1002;
    public const short PARAM_TYPE_INT       = 0x1003;
    public const short PARAM_TYPE_FLOAT     = 0x1004;
    public const short PARAM_TYPE_DOUBLE    = 0x1005;
    public const short PARAM_TYPE_INT64     = 0x1006;

    /// <summary>
    /// ORed into a type tag when the count exceeds one; such tags carry a byte count.
    /// </summary>
    public const short PARAM_TYPE_ARRAY_BIT = 0x4000;
  }
}
