/*
 * Three world interactables each send one fixed action to the race manager together with their own
 * position: the start rune registers (0), the horn starts or ends a race (1), and the finish rune
 * finishes (2). Held presses and non-player users are refused, and SendAction's result becomes the
 * interaction result.
 */
using UnityEngine;

namespace EvdaRen
{
    public abstract class RaceInteract : MonoBehaviour, Hoverable, Interactable
    {
        protected abstract int Action { get; }
        protected abstract string Prompt { get; }
        public abstract string GetHoverName();
        public virtual string GetHoverText() => GetHoverName() + "\n[<color=yellow><b>E</b></color>] " + Prompt;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player)) return false;
            return PeldevikTriathlonManager.SendAction(Action, 0, transform.position);
        }
    }

    public class HornInteract : RaceInteract
    {
        protected override int Action => 1;
        protected override string Prompt => "Start or end the race";
        public override string GetHoverName() => "Race Horn";
        /// <summary>
        /// Only the hover text checks the local player against the admin list; Interact still sends
        /// the action, and the server rejects non-admins.
        /// </summary>
        public override string GetHoverText() =>
            PeldevikTriathlonManager.Instance == null || !PeldevikTriathlonManager.Instance.IsConfiguredAdmin(Player.m_localPlayer)
                ? GetHoverName() + "\nRace admins only" : base.GetHoverText();
    }

    public class StartRuneInteract : RaceInteract
    {
        protected override int Action => 0;
        protected override string Prompt => "Register for the race";
        public override string GetHoverName() => "Start Rune";
    }

    public class FinishRuneInteract : RaceInteract
    {
        protected override int Action => 2;
        protected override string Prompt => "Finish the race";
        public override string GetHoverName() => "Finish Rune";
    }
}
