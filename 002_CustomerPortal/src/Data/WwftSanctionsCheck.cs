/*
 * An entity with only a Guid key; hits can carry its id.
 */
namespace CustomerPortal.Data;

public class WwftSanctionsCheck
{
    public Guid Id { get; set; }
}
