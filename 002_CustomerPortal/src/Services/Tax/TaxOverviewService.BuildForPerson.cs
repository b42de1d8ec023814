/*
 * Finds the customer whose tax overview applies to a person in a given year, then builds that
 * overview. The person's own customer id is used first. Only when it is absent are fiscal
 * partnership relations loaded, narrowed to the year, and searched for a partner who has a
 * customer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Tax
{
    public partial class TaxOverviewService
    {
        /// <summary>
        /// Ermittelt den Mandanten einer Person (direkt oder über den
        /// steuerlichen Partner im Jahr) und baut dessen Steuerübersicht.
        /// Liefert nur dann ein Ergebnis, wenn die Übersicht Freibeträge enthält.
        /// </summary>
        public async Task<(Guid CustomerId, TaxOverviewModel Model)?> BuildForPersonAsync(Guid personId, int year, CancellationToken ct)
        {
            // Loads only the two needed columns without tracking; more than one row with this id
            // would throw.
            var person = await _db.Persons
                .AsNoTracking()
                .Where(p => p.Id == personId)
                .Select(p => new { p.Id, p.ClientCustomerId })
                .SingleOrDefaultAsync(ct);
            if (person == null)
            {
                return null;
            }

            Guid? clientCustomerId = person.ClientCustomerId;
            if (!clientCustomerId.HasValue)
            {
                var (relations, persons) = await FiscalPartnership.LoadAsync(_db, [personId], false, ct);
                var inYear = FiscalPartnership.ForYear(relations, persons, year);

                foreach (var relation in relations.Where(r => inYear.ContainsKey(r.Id)))
                {
                    // The person can sit on either side of a relation, so the id from the other
                    // side is taken.
                    Guid otherId = relation.PersonId == personId ? relation.RelatedPersonId : relation.PersonId;
                    if (persons.TryGetValue(otherId, out var other) && other.ClientCustomerId is Guid partnerCustomerId)
                    {
                        clientCustomerId = partnerCustomerId;
                        // The first partner with a customer wins, following the enumeration order
                        // of the relations.
                        break;
                    }
                }
            }

            if (!clientCustomerId.HasValue)
            {
                return null;
            }

            Guid customerId = clientCustomerId.Value;
            TaxOverviewModel model = await BuildAsync(customerId, year, ct);
            // An overview without allowances counts as no result, so null is returned instead of
            // an empty model.
            return model.Allowances != null ? (customerId, model) : null;
        }
    }
}
