/// <summary>
/// Subtype of an Axle connectivity (its SubType as a number). The number is stored in the
/// connectivity files and the lower-case name in connectivity part names ("axle_axle_8_3"), so the
/// values are fixed. StatusBar finds the mate of Axle, AxleSocket, TechnicPin, TechnicPinSocket,
/// Bar, Clip, BarForRoundHole and RoundHole as the other number of its even/odd pair, so those
/// mates sit side by side, even then odd; Axle.isConnectable holds the full table of mates.
/// </summary>
public enum AxleT
{
	Axle = 0,
	AxleSocket = 1,
	TechnicPin = 2,
	TechnicPinSocket = 3,
	Pin = 4,
	PinSocket = 5,
	Bar = 6,
	Clip = 7,
	BarForRoundHole = 8,
	RoundHole = 9,
	BarWithPinSocket = 10,
	BarForPinSocket = 11,
	TechnicPinWOHole = 12,
	AxleWidthGuard = 13,
	Cross = 14,
	HalfCross = 15,
	TiltHalfCross = 16,
	Lego_refrigerator = 17,
	Classic_fancy = 18
}
