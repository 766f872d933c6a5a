namespace MDEditor;

/// <summary>A heading of the document as the editor page reports it; Idx is its position for scrollToHeading.</summary>
public class OutlineEntry
{
    public int Level { get; set; }
    public string Text { get; set; } = "";
    public int Idx { get; set; }

    public override string ToString() => Text;
}
