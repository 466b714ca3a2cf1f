/*
 * The two languages the mod's texts come in.
 */
namespace Sundial.Core;

public enum Language
{
	English,
	German
}
