namespace CustomerPortal.Data;

public class WwftPersonCheck
{
    public Guid Id { get; set; }
    public string? OtherNationalities { get; set; }
    public Guid CustomerId { get; set; }
    public string? PepNote { get; set; }
    public Person? Person { get; set; }
    public Guid PersonId { get; set; }
    public string? UpdatedByName { get; set; }
}
