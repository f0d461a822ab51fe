namespace Obbeto.Civil.Infrastructure;

/// <summary>Значение для выпадающего списка и его подпись.</summary>
public sealed class Choice<T>
{
    public Choice(T value, string text)
    {
        Value = value;
        Text = text;
    }

    public T Value { get; }
    public string Text { get; }

    public override string ToString() => Text;
}
