// Stand-in for the game's characters and climb handles: a character hangs under a handle it grabs until it lets go.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IInteractible
{
    string GetName();
    string GetInteractionText();
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
}

public class CharacterData
{
    public ClimbHandle currentClimbHandle;
    public bool isClimbing;
}

public class CharacterInput
{
    public Vector2 movementInput;
}

public class CharacterRefs
{
    public CharacterClimbing climbing;
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    static Character() => EngineLoop.Resetting += () => localCharacter = null;
    public CharacterData data = new();
    public CharacterInput input = new();
    public CharacterRefs refs = new();
    public bool IsLocal => localCharacter == this;
}

public class CharacterClimbing : MonoBehaviour
{
    Character Character => GetComponent<Character>();

    void Update()
    {
        if (Character.data.currentClimbHandle != null) HandleClimbHandle();
    }

    // Hangs 1.5 m under the handle; pulling back (movement y below -0.5) lets go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleClimbHandle()
    {
        var c = Character;
        if (c.input.movementInput.y < -0.5f) CancelHandle(false);
        else c.transform.position = c.data.currentClimbHandle.transform.position + Vector3.down * 1.5f;
    }

    public void CancelHandle(bool fall)
    {
        var data = Character.data;
        var handle = data.currentClimbHandle;
        if (handle == null) return;
        handle.hanger = null;
        data.currentClimbHandle = null;
        handle.onHangStop?.Invoke();
    }
}

public class ClimbHandle : MonoBehaviour
{
    public Character hanger;
    public Action<Character> onHangStart;
    public Action onHangStop;

    public void Interact(Character c)
    {
        hanger = c;
        c.data.currentClimbHandle = this;
        onHangStart?.Invoke(c);
    }
}
