namespace CustomerPortal.Data;

public class PersonProposal
{
    public Guid Id { get; set; }
    public Guid PersonId { get; set; }
}
