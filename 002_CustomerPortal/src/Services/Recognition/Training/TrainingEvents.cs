/*
 * Holds the relevance bases and the activity log names for recognition training events, all under
 * the "recognition." prefix. RelevanceMarked is the only constant whose value leaves out the
 * "training_" part.
 */
namespace CustomerPortal.Services.Recognition.Training;

/// <summary>
/// None is member zero, so an unset RelevanceBasis reads as None.
/// </summary>
public enum RelevanceBasis { None, Variant, Sender, Kind, Keywords }

public static class TrainingEvents
{
    public const string Added = "recognition.training_added";
    public const string Classified = "recognition.training_classified";
    public const string Taught = "recognition.training_taught";
    public const string Handled = "recognition.training_handled";
    public const string Removed = "recognition.training_removed";
    public const string ExampleDeleted = "recognition.training_example_deleted";
    public const string Checked = "recognition.training_checked";
    public const string VariantChanged = "recognition.training_variant_changed";
    public const string RelevanceMarked = "recognition.relevance_marked";
    public const string BlockTaught = "recognition.training_block_taught";
    public const string FoundConfirmed = "recognition.training_found_confirmed";
    public const string FilesDeleted = "recognition.training_files_deleted";
    public const string Turned = "recognition.training_turned";
}
