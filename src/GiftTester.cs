/// <summary>
/// Empty class that has no members, holds no state and does nothing.
/// </summary>
public class GiftTester
{
}
