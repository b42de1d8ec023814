namespace CustomerPortal.Data;

public class RvoSchemeVersion
{
    public Guid Id { get; set; }
}
