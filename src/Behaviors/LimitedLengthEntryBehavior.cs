/*
 * Attaches to an Entry, subscribing on attach and unsubscribing on detach, so a removed behaviour
 * no longer handles the entry's TextChanged.
 */
namespace WelveRio.Behaviors;

/// <summary>
/// Cuts an entry's text back to MaxLength characters.
/// </summary>
public class LimitedLengthEntryBehavior : Behavior<Entry>
{
    public int MaxLength { get; set; }

    protected override void OnAttachedTo(Entry entry)
    {
        base.OnAttachedTo(entry);
        entry.TextChanged += OnTextChanged;
    }

    protected override void OnDetachingFrom(Entry entry)
    {
        entry.TextChanged -= OnTextChanged;
        base.OnDetachingFrom(entry);
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Setting Text raises TextChanged again, but the cut text is no longer too long, so it
        // stops; with MaxLength 5, "abcdefg" becomes "abcde". Null text is skipped, and with
        // MaxLength left at 0 every typed character is removed.
        if (e.NewTextValue?.Length > MaxLength)
            ((Entry)sender).Text = e.NewTextValue.Substring(0, MaxLength);
    }
}
