namespace ElraVel.Core;

/// <summary>Why a pasted line is not a usable <see cref="JoinCode"/>.</summary>
public enum JoinCodeProblem
{
    None,
    Empty,
    NotACode,
    Damaged,
    BadAddress,
    NoSecret
}
