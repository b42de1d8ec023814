using System;
using System.Collections.Generic;
using CustomerPortal.Data;

namespace CustomerPortal.Services.SelfService;

/// <summary>
/// Нэг холбоотой хүн — HQ OwnedPersonsSection / portal-api ConnectedPerson-ийн адил.
/// 'direct' = гэр бүлийн нэг хүн (хүүхэд) · 'work' = холбоотой хуулийн этгээдээс
/// ажилладаг хүн. Record — тэнцүүд нэрлэсэн утга = гишүүнчлэл.
/// </summary>
public sealed record ConnectedPerson(Person Person, ConnectedKind Kind, Guid? AnchorId,
    PersonRelation? Relation, List<CompanyRole> Roles, bool Editable = true);
