// Stand-in for the game's entity state machines and states, with the three special states that the
// plug-in widens (the bubble shield and the two Eviscerate states). No frame loop: whoever plays the
// engine calls ManagedUpdate and ManagedFixedUpdate.
using System;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public EntityState state;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        // The old state leaves, then the new one is set, knows its machine, and enters.
        public void SetState(EntityState newState)
        {
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        public void ManagedUpdate()
        {
            state?.Update();
        }

        public void ManagedFixedUpdate()
        {
            state?.FixedUpdate();
        }

        public void TriggerAnimationEvent(string eventName)
        {
            state?.OnAnimationEvent(eventName);
        }
    }

    public static class EntityStateCatalog
    {
        public static EntityState InstantiateState(Type stateType)
        {
            return (EntityState)Activator.CreateInstance(stateType);
        }
    }

    // Finds a named child anywhere below its object.
    public class ChildLocator : MonoBehaviour
    {
        public Transform FindChild(string childName)
        {
            return gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(child => child.name == childName);
        }
    }
}

namespace EntityStates
{
    using RoR2;

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }

        public Type stateType { get; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        public GameObject gameObject => outer ? outer.gameObject : null;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void Update()
        {
        }

        public virtual void FixedUpdate()
        {
        }

        public virtual void OnAnimationEvent(string eventName)
        {
        }
    }

    public class BaseState : EntityState
    {
    }

    public class BaseSkillState : BaseState
    {
    }

    public class Uninitialized : EntityState
    {
    }

    public class Idle : EntityState
    {
    }

    public class GenericCharacterMain : BaseState
    {
    }
}

namespace EntityStates.Engi.EngiBubbleShield
{
    // The shield is the child that the object's ChildLocator finds under childLocatorString; it
    // deploys on the first fixed update.
    public class Deployed : EntityState
    {
        public static string childLocatorString = "Bubble";

        private bool hasDeployed;

        public override void FixedUpdate()
        {
            if (!hasDeployed)
            {
                hasDeployed = true;
            }
        }
    }
}

namespace EntityStates.Merc
{
    using RoR2;

    public class Evis : BaseState
    {
        public static float maxRadius = 16f;

        // The nearest other living body within maxRadius, or null.
        public HealthComponent SearchForTarget()
        {
            Vector3 center = gameObject.transform.position;
            return HealthComponent.LivingWithin(center, maxRadius)
                .Where(h => h.gameObject != gameObject)
                .OrderBy(h => Vector3.Distance(h.transform.position, center))
                .FirstOrDefault();
        }
    }

    // Dashes until a living body comes within overlapSphereRadius, then goes on to Evis.
    public class EvisDash : BaseState
    {
        public static float overlapSphereRadius = 4f;

        public override void FixedUpdate()
        {
            if (HealthComponent.LivingWithin(gameObject.transform.position, overlapSphereRadius).Any(h => h.gameObject != gameObject))
            {
                outer.SetState(new Evis());
            }
        }
    }
}
