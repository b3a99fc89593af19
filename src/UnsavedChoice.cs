namespace Lanverix;

/// <summary>The answer of <see cref="ConfirmDialog"/>; Cancel comes first, so the default means Cancel.</summary>
public enum UnsavedChoice
{
    Cancel,
    Save,
    Discard,
}
