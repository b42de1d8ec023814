namespace CustomerPortal.Data;

public class TrainingUpload
{
    public Guid Id { get; set; }
    public string? CreatedByName { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public string? FileName { get; set; }
    public string? Status { get; set; }
    public string? ZipError { get; set; }
}
