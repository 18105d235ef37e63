// Stand-in for the PlayMaker state machine classes and the tk2d sprite animator that the HUD uses.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public class Fsm
    {
        public GameObject Owner;
        public GameObject GetOwnerDefaultTarget(FsmOwnerDefault ownerDefault) => ownerDefault?.GameObject ?? Owner;
    }

    public class FsmOwnerDefault
    {
        public GameObject GameObject;
    }

    public class FsmString
    {
        public string Value;
    }

    public class FsmStateAction
    {
        public Fsm Fsm;
        public bool Finished;
        public void Finish() => Finished = true;
        public virtual void OnEnter() { }
        public virtual void OnUpdate() { }
    }
}

namespace HutongGames.PlayMaker.Actions
{
    public class Tk2dPlayAnimationWithEvents : FsmStateAction
    {
        public FsmOwnerDefault gameObject = new();
        public FsmString clipName = new();
        public tk2dSpriteAnimator _sprite;
        public tk2dSpriteAnimationClip expectedClip;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            _sprite = Fsm.GetOwnerDefaultTarget(gameObject).GetComponent<tk2dSpriteAnimator>();
            _sprite.Play(clipName.Value);
            expectedClip = _sprite.CurrentClip;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            if (!_sprite.IsPlaying(expectedClip.name))
                Finish();
        }
    }
}

public class tk2dSpriteAnimationClip
{
    public string name;
}

// A clip plays until another one is played.
public class tk2dSpriteAnimator : MonoBehaviour
{
    public tk2dSpriteAnimationClip CurrentClip { get; private set; }
    /// <summary>
    /// Any name yields a new clip here, whereas tk2d's GetClipByName looks the name up in the
    /// animator's library and gives null when no clip has it.
    /// </summary>
    public tk2dSpriteAnimationClip GetClipByName(string name) => new() { name = name };
    public void Play(string name) => CurrentClip = GetClipByName(name);
    public bool IsPlaying(string name) => CurrentClip?.name == name;
}
