/// <summary>
/// Sound categories BattleSoundManager maps to clips and volumes. Hit and Critical, and the hero's
/// EnemyHit and EnemyCritical, are the melee hit and critical sounds under other names.
/// </summary>
public enum BattleSoundType
{
    MeleeHit,
    CriticalHit,
    ArrowShot,
    TurretShot,
    MageCast,
    BombThrow,
    Explosion,
    Death,
    RocketTurretShot,
    RocketExplosion,
    RocketAlarm,
    FollowerBarrageMachine,

    Hit = MeleeHit,
    Critical = CriticalHit,
    EnemyHit = MeleeHit,
    EnemyCritical = CriticalHit
}
