/*
 * Turns incoming gifts into per-team counts of extra units for the next wave. Each gift is mapped
 * to one unit type, either by its coin value or by its name. That type's count in the team's
 * WaveBonus goes up by one, and the new number is pushed to the dashboard with a pop. A caller
 * later takes the counts with ConsumeBonus, which hands back a copy, zeroes the team's tallies and
 * redraws its counts without a pop. Only the exact strings "Blue" and "Red" are accepted as teams.
 */
using UnityEngine;

[System.Serializable]
public class WaveBonus
{
    /// <summary>
    /// Holds the Golem count; AddToBonus and GetBonusValue both map UnitType.Golem to this field.
    /// </summary>
    public int basic;
    public int spearman;
    public int ranger;
    public int bomber;
    public int mage;
    public int eliteSpearman;
    public int hero;

    /// <summary>
    /// Zeroes all seven counts; ConsumeBonus calls this right after taking its copy.
    /// </summary>
    public void Reset()
    {
        basic = 0;
        spearman = 0;
        ranger = 0;
        bomber = 0;
        mage = 0;
        eliteSpearman = 0;
        hero = 0;
    }

    public void CopyFrom(WaveBonus other)
    {
        // A null source leaves every count unchanged instead of throwing.
        if (other == null) return;

        basic = other.basic;
        spearman = other.spearman;
        ranger = other.ranger;
        bomber = other.bomber;
        mage = other.mage;
        eliteSpearman = other.eliteSpearman;
        hero = other.hero;
    }
}

public class GiftInteractionManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so a second manager that wakes later replaces the first; nothing clears
    /// it on destroy.
    /// </summary>
    public static GiftInteractionManager Instance;

    [Header("Blue Next Wave Bonuses")]
    public WaveBonus blueBonus = new WaveBonus();

    [Header("Red Next Wave Bonuses")]
    public WaveBonus redBonus = new WaveBonus();

    [Header("Gift Mapping")]
    public bool useCoinValueTiers = true;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        // Pushes the current counts for both teams without a pop, so the dashboard starts in step
        // with any inspector values.
        RefreshAllUI(false);
    }

    /// <summary>
    /// Always maps by name, whatever useCoinValueTiers says.
    /// </summary>
    public void OnGift(string giftName, string team)
    {
        BattleSpawner2.UnitType unitType = GetUnitTypeFromGiftName(giftName);
        AddBonus(team, unitType, 1);
    }

    /// <summary>
    /// Returns the chosen type so the caller can show or log what the gift produced.
    /// </summary>
    public BattleSpawner2.UnitType OnGift(string giftName, int coinValue, string team)
    {
        BattleSpawner2.UnitType unitType;

        if (useCoinValueTiers)
        {
            unitType = GetUnitTypeFromCoinValue(coinValue);
        }
        else
        {
            unitType = GetUnitTypeFromGiftName(giftName);
        }

        AddBonus(team, unitType, 1);
        return unitType;
    }

    /// <summary>
    /// Same as the overload above with the last two arguments swapped; it only forwards.
    /// </summary>
    public void OnGift(string giftName, string team, int coinValue)
    {
        OnGift(giftName, coinValue, team);
    }

    /// <summary>
    /// Tiers are 1–4 Golem, 5–29 Spearman, 30–49 Ranger, 50–99 Mage, 100–348 Bomber, 349–499
    /// EliteSpearman and 500 or more Hero; for example 75 coins gives Mage and 349 gives
    /// EliteSpearman.
    /// </summary>
    private BattleSpawner2.UnitType GetUnitTypeFromCoinValue(int coinValue)
    {
        if (coinValue >= 1 && coinValue <= 4) return BattleSpawner2.UnitType.Golem;

        if (coinValue >= 5 && coinValue <= 29) return BattleSpawner2.UnitType.Spearman;

        if (coinValue >= 30 && coinValue <= 49) return BattleSpawner2.UnitType.Ranger;

        if (coinValue >= 50 && coinValue <= 99) return BattleSpawner2.UnitType.Mage;

        if (coinValue >= 100 && coinValue <= 348) return BattleSpawner2.UnitType.Bomber;

        if (coinValue >= 349 && coinValue <= 499) return BattleSpawner2.UnitType.EliteSpearman;

        if (coinValue >= 500) return BattleSpawner2.UnitType.Hero;

        // Only zero or negative coin values get here, and they fall back to Golem.
        return BattleSpawner2.UnitType.Golem;
    }

    private BattleSpawner2.UnitType GetUnitTypeFromGiftName(string giftName)
    {
        // Matching is exact and case-sensitive, and unknown names give Golem; no name maps to
        // Bomber, so Bomber comes only from coin tiers.
        switch (giftName)
        {
            case "Rose":
                return BattleSpawner2.UnitType.Golem;

            case "Finger Heart":
                return BattleSpawner2.UnitType.Spearman;

            case "Doughnut":
            case "Donut":
                return BattleSpawner2.UnitType.Ranger;

            case "TikTok":
            case "Music Note":
                return BattleSpawner2.UnitType.Mage;

            case "Cap":
            case "Money Gun":
            case "Shell of a Warrior":
                return BattleSpawner2.UnitType.EliteSpearman;

            case "Lion":
                return BattleSpawner2.UnitType.Hero;

            default:
                return BattleSpawner2.UnitType.Golem;
        }
    }

    public void AddBonus(string team, BattleSpawner2.UnitType unitType, int amount)
    {
        // Any other team string, including null or "blue", is dropped silently and the UI is not
        // touched.
        if (team != "Blue" && team != "Red") return;

        WaveBonus bonus = team == "Blue" ? blueBonus : redBonus;

        AddToBonus(bonus, unitType, amount);
        RefreshBonusUI(team, unitType, true);
    }

    /// <summary>
    /// The amount is added as given with no clamping; a unit type outside the switch changes
    /// nothing.
    /// </summary>
    private void AddToBonus(WaveBonus bonus, BattleSpawner2.UnitType unitType, int amount)
    {
        switch (unitType)
        {
            case BattleSpawner2.UnitType.Golem:
                bonus.basic += amount;
                break;

            case BattleSpawner2.UnitType.Spearman:
                bonus.spearman += amount;
                break;

            case BattleSpawner2.UnitType.Ranger:
                bonus.ranger += amount;
                break;

            case BattleSpawner2.UnitType.Bomber:
                bonus.bomber += amount;
                break;

            case BattleSpawner2.UnitType.Mage:
                bonus.mage += amount;
                break;

            case BattleSpawner2.UnitType.EliteSpearman:
                bonus.eliteSpearman += amount;
                break;

            case BattleSpawner2.UnitType.Hero:
                bonus.hero += amount;
                break;
        }
    }

    /// <summary>
    /// Returns a new object, so later gifts never change the caller's copy; an unknown team gets
    /// all zeros and nothing is reset.
    /// </summary>
    public WaveBonus ConsumeBonus(string team)
    {
        WaveBonus result = new WaveBonus();

        if (team == "Blue")
        {
            result.CopyFrom(blueBonus);
            // Resetting after the copy means gifts that arrive from now on count toward the
            // following wave.
            blueBonus.Reset();
            RefreshAllTeamUI("Blue", false);
        }
        else if (team == "Red")
        {
            result.CopyFrom(redBonus);
            redBonus.Reset();
            RefreshAllTeamUI("Red", false);
        }

        return result;
    }

    private void RefreshAllUI(bool pop)
    {
        RefreshAllTeamUI("Blue", pop);
        RefreshAllTeamUI("Red", pop);
    }

    private void RefreshAllTeamUI(string team, bool pop)
    {
        RefreshBonusUI(team, BattleSpawner2.UnitType.Golem, pop);
        RefreshBonusUI(team, BattleSpawner2.UnitType.Spearman, pop);
        RefreshBonusUI(team, BattleSpawner2.UnitType.Ranger, pop);
        RefreshBonusUI(team, BattleSpawner2.UnitType.Bomber, pop);
        RefreshBonusUI(team, BattleSpawner2.UnitType.Mage, pop);
        RefreshBonusUI(team, BattleSpawner2.UnitType.EliteSpearman, pop);
        RefreshBonusUI(team, BattleSpawner2.UnitType.Hero, pop);
    }

    private void RefreshBonusUI(string team, BattleSpawner2.UnitType unitType, bool pop)
    {
        // With no dashboard the counts still change; only the display is skipped.
        if (BattleDashboardUI.Instance == null) return;

        // Any team other than "Blue" reads the red tallies, so callers must pass one of the two
        // valid names.
        WaveBonus bonus = team == "Blue" ? blueBonus : redBonus;

        BattleDashboardUI.Instance.SetBonusCount(team, unitType, GetBonusValue(bonus, unitType), pop);
    }

    private int GetBonusValue(WaveBonus bonus, BattleSpawner2.UnitType unitType)
    {
        switch (unitType)
        {
            case BattleSpawner2.UnitType.Golem: return bonus.basic;
            case BattleSpawner2.UnitType.Spearman: return bonus.spearman;
            case BattleSpawner2.UnitType.Ranger: return bonus.ranger;
            case BattleSpawner2.UnitType.Bomber: return bonus.bomber;
            case BattleSpawner2.UnitType.Mage: return bonus.mage;
            case BattleSpawner2.UnitType.EliteSpearman: return bonus.eliteSpearman;
            case BattleSpawner2.UnitType.Hero: return bonus.hero;
            // Types with no field show as zero.
            default: return 0;
        }
    }
}
