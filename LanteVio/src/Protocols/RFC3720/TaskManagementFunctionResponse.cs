/*
 * Builds a task management response header that carries only the one-byte response code, placed in
 * the second opcodeData1 byte; the LUN slice and the 28-byte slice are always all zeros.
 */
namespace LanteVio.Protocols.RFC3720
{
	public class TaskManagementFunctionResponse : Response
	{
		byte _Response;
		public TaskManagementFunctionResponse() { }

		public byte Response { get { return _Response; } set { _Response = value; } }

		protected override byte[] GetOpcodeData1()
		{
			byte[] opcodeData1 = new byte[3];
			//1    Response
			opcodeData1[1] = _Response;
			return opcodeData1;
		}
		protected override byte[] GetOpcodeData2()
		{
			return new byte[8];
		}
		protected override byte[] GetOpcodeData3Part()
		{
			return new byte[28];
		}
	}
}
