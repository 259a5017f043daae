/*
 * Lists the named grid shapes, numbered Full (0) through Arbitrary (16).
 */
using Lk = LayoutKeeper.Core;

namespace LayoutKeeper.Core.Strip;

public enum GridShape
{
	Full,
	Halves,
	Thirds,
	WideMiddle,
	Four,
	BigPlusTwo,
	TwoRows,
	Six,
	ThreeRows,
	NineBoxes,
	FourColumns,
	EightBoxes,
	BigPlusThree,
	BigMiddleSplitSides,
	BigTopPlusThree,
	TwoPlusThree,
	Arbitrary,
}
