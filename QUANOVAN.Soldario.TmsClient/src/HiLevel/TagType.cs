/*
 * Numbers three tag kinds from 1, so default zero matches no member.
 */
namespace QUANOVAN.Soldario.TmsClient.HiLevel
{
	public enum TagType
	{
		TS = 1,  // TM_STATUS
		TIT = 2,
		TII = 3,
	}
}
