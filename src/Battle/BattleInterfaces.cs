/*
 * Declares the contracts that battle objects share. Projectiles update over time, report their
 * position and firing weapon, and flag when they should be removed; model projectiles also carry a
 * direction. Movers hold their start, target and current positions along with elapsed and required
 * time. Player models expose selection, world transform, owner, team and visibility. The file also
 * declares the PsiState values and a delegate that yields a roll vector.
 */
using System.Drawing;
using Armada2526.CoreTypes;
using Armada2526.CoreGame;
using SlimDX;

namespace Armada2526.Battle
{
    interface IProjectile
    {
        Vector3 Pos { get; }
        Weapon FiringWeapon { get; }
        bool ShouldRemove { get; }
        void Update(float time);
        void Destroy();
    }

    interface IModelProjectile : IProjectile
    {
        ModelProjectileWeaponType MPWT { get; }
        Vector3 Dir { get; }
    }

    interface IMover
    {
        Vector3 Pos { get; set; }
        Vector3 StartPos { get; set; }
        Vector3 TargetPos { get; set; }
        bool Finished { get; set; }
        float Time { get; set; }
        float RequiredTime { get; set; }
        void UpdatePosition(float timeInterval);
    }

    interface IPlayerModel
    {
        bool Selected { get; }
        Matrix ToWorldMatrix { get; }
        Vector4 Pos { get; }
        Vector3 Pos3 { get; }
        Vector3 UpDir3 { get; }
        MilitaryProductionItem ProductionType { get; }
        Player OwningPlayer { get; }
        int Team { get; }
        bool Hidden { get; set; }
        Color SelectionColor { get; }
        float Radius { get; }
        bool InView { get; set; }
        float HighVisScale { get; }
    }

    enum PsiState
    {
        None,
        Confused,
        Panicking,
        FearRetreating,
        SelfDestruct,
        Surrendered,
        /// <summary>
        /// Num is not a state; its value, 6, equals the count of members before it.
        /// </summary>
        Num
    }

    delegate Vector3 RollController();
}
