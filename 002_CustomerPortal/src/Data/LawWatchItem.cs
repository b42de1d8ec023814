namespace CustomerPortal.Data;

public class LawWatchItem
{
    public Guid Id { get; set; }
}
