/*
 * Package size classes numbered 0 to 4, with Story and Defense after the three sizes.
 */
namespace PackageBank.Core;

public enum PackageSize
{
	Small = 0,
	Medium = 1,
	Large = 2,
	Story = 3,
	Defense = 4,
}
