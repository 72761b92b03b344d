/*
 * Turns order JSON into OrderModel graphs and wraps the customer, tag, phone and address calls of
 * LocalShopClient.Default. ParseOrder reads the list-level fields of one order, and
 * ParseOrderDetail starts from its result, adds the detail fields and fills lines, attachments,
 * logs and stage records through the smaller Parse helpers. Those helpers share ParseStaffMember,
 * ReadOperatorName and the phone readers. JSON keys are fetched through ResourceStrings.Get, and
 * numeric fields cast to non-nullable types get a default first. The public async methods await
 * the client, map its records through CustomerMapping to CustomerInfo, and copy a subset into
 * Customer where the interface returns that type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using Newtonsoft.Json.Linq;

internal sealed partial class SelroNexService2 : ISelroNexService
{
    /// <summary>
    /// Maps each of seven fixed key strings to a second string and returns null for anything else,
    /// including null. The resource ids it returns are the same ones ParseOrder reads for created
    /// time, order name, order number, total amount, delivery deadline, customer name and status.
    /// </summary>
    private static string TranslateKey(string key)
    {
        if (key == ResourceStrings.Get(-1226150424)) return ResourceStrings.Get(-1226171897);
        if (key == ResourceStrings.Get(-1226150632)) return ResourceStrings.Get(-1226151851);
        if (key == ResourceStrings.Get(-1226150648)) return ResourceStrings.Get(-1226177026);
        if (key == ResourceStrings.Get(-1226150598)) return ResourceStrings.Get(-1226174309);
        if (key == ResourceStrings.Get(-1226150616)) return ResourceStrings.Get(-1226150791);
        if (key == ResourceStrings.Get(-1226150575)) return ResourceStrings.Get(-1226178279);
        if (key == ResourceStrings.Get(-1226150530)) return ResourceStrings.Get(-1226170376);
        return null;
    }

    /// <summary>
    /// The phone token comes in two shapes. A bare string fills both Number and Masked with the
    /// same text and leaves PhoneId and Label alone. An object sets Masked from the key
    /// ReadPhoneNumber also reads, sets PhoneId, and sets Label, but it never sets Number.
    /// </summary>
    private static void FillCustomerPhone(CustomerPhone phone, JToken token)
    {
        // A missing or JSON-null token leaves the phone unchanged rather than clearing it.
        if (token == null || token.Type == JTokenType.Null) return;
        if (token.Type == JTokenType.String)
        {
            phone.Number = (string)token;
            phone.Masked = (string)token;
            return;
        }
        phone.Masked = (string)token[ResourceStrings.Get(-1226150543)];
        // Casting a missing JToken to int throws, so a default of 0 is substituted before the
        // cast.
        phone.PhoneId = (int)(token[ResourceStrings.Get(-1226150556)] ?? (JToken)0);
        // If the object has no label the existing Label is kept, so an earlier value survives a
        // partial payload.
        phone.Label = (string)token[ResourceStrings.Get(-1226177949)] ?? phone.Label;
    }

    /// <summary>
    /// Gives the same string that FillCustomerPhone puts into Masked: the string itself, or the
    /// field inside an object. It returns null when the token is absent.
    /// </summary>
    private static string ReadPhoneNumber(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null) return null;
        if (token.Type == JTokenType.String) return (string)token;
        return (string)token[ResourceStrings.Get(-1226150543)];
    }

    /// <summary>
    /// A string-shaped phone carries no id, so this returns 0 for it and for absent input. For an
    /// object it returns the id field, or 0 when that field is missing.
    /// </summary>
    private static int ReadPhoneId(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.String) return 0;
        return (int)(token[ResourceStrings.Get(-1226150556)] ?? (JToken)0);
    }

    /// <summary>
    /// The token must not be null, because it is indexed directly. String and nullable casts give
    /// null for absent keys. Totals, discount and paid amounts default to 0 before CentsToAmount,
    /// while the deposit is passed on as a nullable long. CurrentStage and StageCode read the same
    /// key.
    /// </summary>
    private static OrderModel ParseOrder(JToken token)
    {
        return new OrderModel
        {
            OrderNo = (string)token[ResourceStrings.Get(-1226177026)],
            OrderName = (string)token[ResourceStrings.Get(-1226151851)],
            Status = (string)token[ResourceStrings.Get(-1226170376)],
            Urgency = (string)token[ResourceStrings.Get(-1226150708)],
            CustomerId = (string)token[ResourceStrings.Get(-1226176636)],
            CustomerName = (string)token[ResourceStrings.Get(-1226178279)],
            CustomerPhone = ReadPhoneNumber(token[ResourceStrings.Get(-1226170581)]),
            CustomerPhoneId = ReadPhoneId(token[ResourceStrings.Get(-1226170581)]),
            ContactPhone = (string)token[ResourceStrings.Get(-1226176727)],
            ContactPhoneId = (int?)token[ResourceStrings.Get(-1226150876)],
            TotalAmount = CentsToAmount((long)(token[ResourceStrings.Get(-1226174309)] ?? (JToken)0)),
            DiscountAmount = CentsToAmount((long)(token[ResourceStrings.Get(-1226150671)] ?? (JToken)0)),
            PaidAmount = CentsToAmount((long)(token[ResourceStrings.Get(-1226177904)] ?? (JToken)0)),
            DepositAmount = CentsToAmount((long?)token[ResourceStrings.Get(-1226150887)]),
            CurrentStage = (string)token[ResourceStrings.Get(-1226150250)],
            CancelledAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226150269)),
            DeliveryDeadline = ReadNullableDateTime(token, ResourceStrings.Get(-1226150791)),
            Creator = ParseStaffMember(token[ResourceStrings.Get(-1226150223)]),
            StageName = (string)token[ResourceStrings.Get(-1226171629)],
            StageCode = (string)token[ResourceStrings.Get(-1226150250)],
            StageStatus = (string)token[ResourceStrings.Get(-1226170957)],
            StageEnteredAt = ReadDateTime(token, ResourceStrings.Get(-1226150179)),
            Assignee = ParseStaffMember(token[ResourceStrings.Get(-1226150200)]),
            Reviewer = ParseStaffMember(token[ResourceStrings.Get(-1226150151)]),
            CreatedAt = ReadDateTime(token, ResourceStrings.Get(-1226171897)),
            UpdatedAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226170758)),
            OrderMode = (string)token[ResourceStrings.Get(-1226177272)] ?? ResourceStrings.Get(-1226150166),
            ThumbnailUrl = (string)token[ResourceStrings.Get(-1226177438)]
        };
    }

    /// <summary>
    /// Builds on ParseOrder and adds the fields found only in the detail payload. The contact phone
    /// and its id keep ParseOrder's values when the detail token lacks them. Each child array that
    /// is missing becomes an empty collection instead of null.
    /// </summary>
    private static OrderModel ParseOrderDetail(JToken token)
    {
        var order = ParseOrder(token);
        order.PreviousStatus = (string)token[ResourceStrings.Get(-1226150371)];
        order.ContactPhone = (string)token[ResourceStrings.Get(-1226176727)] ?? order.ContactPhone;
        var contactPhoneId = (int?)token[ResourceStrings.Get(-1226150876)];
        order.ContactPhoneId = contactPhoneId.HasValue ? contactPhoneId : order.ContactPhoneId;
        order.DeliveryType = (string)token[ResourceStrings.Get(-1226150910)];
        order.DeliveryAddress = (string)token[ResourceStrings.Get(-1226150833)];
        order.Remark = (string)token[ResourceStrings.Get(-1226176843)];
        // An absent flag is read as null and then becomes false.
        order.Invoiced = ((bool?)token[ResourceStrings.Get(-1226151542)]).GetValueOrDefault();
        order.InvoicedAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226150392));
        // Follows the parsed Creator; with no creator object the id is 0.
        order.CreatedBy = order.Creator?.MemberId ?? 0;
        order.DesignDoneAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226150345));
        order.ConfirmedAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226150364));
        order.CompletedAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226173699));
        order.SettledAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226150318));
        order.CancelledAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226150269));

        // Each child collection is filled completely and only then assigned, so the order never
        // holds a half-built list.
        var lines = new ObservableCollection<OrderLineModel>();
        foreach (var item in token[ResourceStrings.Get(-1226151710)] ?? new JArray())
            lines.Add(ParseOrderLine(item));
        order.Lines = lines;

        var attachments = new ObservableCollection<OrderAttachment>();
        foreach (var item in token[ResourceStrings.Get(-1226150334)] ?? new JArray())
            attachments.Add(ParseOrderAttachment(item));
        order.Attachments = attachments;

        var logs = new ObservableCollection<OperationLogEntry>();
        foreach (var item in token[ResourceStrings.Get(-1226150288)] ?? new JArray())
            logs.Add(ParseOperationLog(item));
        order.Logs = logs;

        var stages = new ObservableCollection<StageRecord>();
        foreach (var item in token[ResourceStrings.Get(-1226170867)] ?? new JArray())
            stages.Add(ParseStageRecord(item));
        order.Stages = stages;

        // Sets CurrentStage again from the same key ParseOrder used. The result is that the stage
        // code comes directly from this token.
        order.CurrentStage = (string)token[ResourceStrings.Get(-1226150250)];
        return order;
    }

    /// <summary>
    /// The stage code here is read from a different key than the one ParseOrder uses for StageCode.
    /// Missing boolean flags become false, and a missing assignee or reviewer becomes null through
    /// ParseStaffMember.
    /// </summary>
    private static StageRecord ParseStageRecord(JToken token)
    {
        return new StageRecord
        {
            StageCode = (string)token[ResourceStrings.Get(-1226177373)],
            StageName = (string)token[ResourceStrings.Get(-1226171629)],
            Status = (string)token[ResourceStrings.Get(-1226170376)],
            Assignable = ((bool?)token[ResourceStrings.Get(-1226150299)]).GetValueOrDefault(),
            ReviewerEnabled = ((bool?)token[ResourceStrings.Get(-1226149996)]).GetValueOrDefault(),
            Assignee = ParseStaffMember(token[ResourceStrings.Get(-1226150200)]),
            Reviewer = ParseStaffMember(token[ResourceStrings.Get(-1226150151)]),
            EnteredAt = ReadDateTime(token, ResourceStrings.Get(-1226149954)),
            SubmittedAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226149970)),
            ReviewedAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226149924)),
            ClosedAt = ReadNullableDateTime(token, ResourceStrings.Get(-1226149941))
        };
    }

    /// <summary>
    /// Returns null for an absent or JSON-null member so callers can use ?. on the result. MemberId
    /// defaults to 0. The avatar URL is built from the whole member token rather than from one
    /// field.
    /// </summary>
    private static StaffMemberBrief ParseStaffMember(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null) return null;
        return new StaffMemberBrief
        {
            MemberId = (int)(token[ResourceStrings.Get(-1226178042)] ?? (JToken)0),
            StaffNo = (string)token[ResourceStrings.Get(-1226171756)],
            Nickname = (string)token[ResourceStrings.Get(-1226177770)],
            AvatarUrl = BuildImageUrl(token)
        };
    }

    /// <summary>
    /// Product and material names each fall back to a second key when the first is missing. The
    /// same values are also copied into ProductType and Material.
    /// </summary>
    private static OrderLineModel ParseOrderLine(JToken token)
    {
        string productName = (string)token[ResourceStrings.Get(-1226151767)] ?? (string)token[ResourceStrings.Get(-1226150814)];
        string materialName = (string)token[ResourceStrings.Get(-1226151721)] ?? (string)token[ResourceStrings.Get(-1226150512)];
        var line = new OrderLineModel();
        // A line without an id gets a fresh GUID. Parsing the same JSON twice therefore gives such
        // a line two different LineIds.
        line.LineId = (string)token[ResourceStrings.Get(-1226150433)] ?? Guid.NewGuid().ToString();
        line.SeqNo = (int)(token[ResourceStrings.Get(-1226149892)] ?? (JToken)0);
        line.ProductId = (string)token[ResourceStrings.Get(-1226176966)];
        line.ProductName = productName;
        line.ProductType = productName;
        line.MaterialId = (string)token[ResourceStrings.Get(-1226176816)];
        line.MaterialName = materialName;
        line.Material = materialName;
        line.Width = (double?)token[ResourceStrings.Get(-1226151740)];
        line.Height = (double?)token[ResourceStrings.Get(-1226151688)];
        line.Unit = (string)token[ResourceStrings.Get(-1226176871)] ?? ResourceStrings.Get(-1226151701);
        // Quantity defaults to 1, not 0, when the field is absent. A missing quantity therefore
        // counts as a single item.
        line.Quantity = (int)(token[ResourceStrings.Get(-1226150527)] ?? (JToken)1);
        line.UnitPrice = CentsToAmount((long)(token[ResourceStrings.Get(-1226150478)] ?? (JToken)0));
        line.Amount = CentsToAmount((long)(token[ResourceStrings.Get(-1226178218)] ?? (JToken)0));
        line.Remark = (string)token[ResourceStrings.Get(-1226176843)];
        line.ImagePath = (string)token[ResourceStrings.Get(-1226150446)];
        line.ThumbnailUrl = (string)token[ResourceStrings.Get(-1226177438)];
        line.LinkedAttachmentId = (string)token[ResourceStrings.Get(-1226149904)];
        line.LinkedAttachmentName = (string)token[ResourceStrings.Get(-1226150121)];
        line.LinkedAttachmentUrl = (string)token[ResourceStrings.Get(-1226150084)];
        line.MarkGuid = (string)token[ResourceStrings.Get(-1226150110)];
        line.Status = (string)token[ResourceStrings.Get(-1226170376)];
        return line;
    }

    /// <summary>
    /// AddedBy is the display text from ReadOperatorName, AddedByMemberName is the raw nickname,
    /// and AddedByMember is the parsed member. All three come from the same member key. A missing
    /// member key makes the nickname null through ?.
    /// </summary>
    private static OrderAttachment ParseOrderAttachment(JToken token)
    {
        return new OrderAttachment
        {
            AttachmentId = (string)token[ResourceStrings.Get(-1226177419)],
            FileName = (string)token[ResourceStrings.Get(-1226177490)],
            FilePath = (string)token[ResourceStrings.Get(-1226177513)],
            ThumbnailUrl = (string)token[ResourceStrings.Get(-1226177438)],
            DownloadUrl = (string)token[ResourceStrings.Get(-1226177137)],
            FileSize = (long)(token[ResourceStrings.Get(-1226177091)] ?? (JToken)0),
            Kind = (string)token[ResourceStrings.Get(-1226177527)],
            AddedAt = ReadDateTime(token, ResourceStrings.Get(-1226177106)),
            AddedBy = ReadOperatorName(token, ResourceStrings.Get(-1226177120), ResourceStrings.Get(-1226177076)),
            AddedByMemberName = (string)token[ResourceStrings.Get(-1226177120)]?[ResourceStrings.Get(-1226177770)],
            AddedByMember = ParseStaffMember(token[ResourceStrings.Get(-1226177120)])
        };
    }

    /// <summary>
    /// The operator member is parsed twice: once for its id, which is null when no member is
    /// present, and once for the object. The level string is mapped through ParseLogLevel.
    /// </summary>
    private static OperationLogEntry ParseOperationLog(JToken token)
    {
        return new OperationLogEntry
        {
            LogId = (string)token[ResourceStrings.Get(-1226150061)],
            EntityType = (string)token[ResourceStrings.Get(-1226170477)],
            EntityId = (string)token[ResourceStrings.Get(-1226150073)],
            EntityDisplay = ReadEntityDisplay(token),
            OperatorMemberId = ParseStaffMember(token[ResourceStrings.Get(-1226172036)])?.MemberId,
            OperatorName = ReadOperatorName(token, ResourceStrings.Get(-1226172036), ResourceStrings.Get(-1226172057)),
            OperatorMember = ParseStaffMember(token[ResourceStrings.Get(-1226172036)]),
            Action = (string)token[ResourceStrings.Get(-1226164432)],
            Level = ParseLogLevel((string)token[ResourceStrings.Get(-1226170453)]),
            Descriptions = ParseDescriptions(token),
            FieldChanged = (string)token[ResourceStrings.Get(-1226150024)],
            OldValue = (string)token[ResourceStrings.Get(-1226150043)],
            NewValue = (string)token[ResourceStrings.Get(-1226153834)],
            Reason = (string)token[ResourceStrings.Get(-1226177040)],
            Timestamp = ReadDateTime(token, ResourceStrings.Get(-1226171897))
        };
    }

    /// <summary>
    /// Never returns null. If the member object has a non-empty nickname, the result is a prefix,
    /// the staff number, a separator and the nickname, for example staff number A7 and nickname Lee
    /// give prefix + "A7" + separator + "Lee". Without a staff number it is just the nickname.
    /// Otherwise it is the fallback key's string, or an empty string.
    /// </summary>
    private static string ReadOperatorName(JToken token, string memberKey, string fallbackKey)
    {
        var member = token[memberKey];
        if (member != null && member.Type != JTokenType.Null)
        {
            string staffNo = (string)member[ResourceStrings.Get(-1226171756)];
            string nickname = (string)member[ResourceStrings.Get(-1226177770)];
            if (!string.IsNullOrEmpty(nickname))
            {
                // A staff number is used only together with a nickname. A member with a staff
                // number but no nickname falls through to the fallback key.
                if (!string.IsNullOrEmpty(staffNo))
                    return ResourceStrings.Get(-1226153849) + staffNo + ResourceStrings.Get(-1226153793) + nickname;
                return nickname;
            }
        }
        return (string)token[fallbackKey] ?? string.Empty;
    }

    /// <summary>
    /// An explicit display string wins when it is non-empty. Otherwise the entity type and id are
    /// joined with a separator, and a missing part adds nothing because C# concatenation treats
    /// null as empty.
    /// </summary>
    private static string ReadEntityDisplay(JToken token)
    {
        string display = (string)token[ResourceStrings.Get(-1226153802)];
        if (!string.IsNullOrEmpty(display)) return display;
        string entityType = (string)token[ResourceStrings.Get(-1226170477)];
        string entityId = (string)token[ResourceStrings.Get(-1226150073)];
        return entityType + ResourceStrings.Get(-1226153822) + entityId;
    }

    /// <summary>
    /// Two specific strings map to Critical and Attention. Anything else, including null or an
    /// unknown level, becomes Routine.
    /// </summary>
    private static LogLevel ParseLogLevel(string level)
    {
        if (level == ResourceStrings.Get(-1226153768)) return LogLevel.Critical;
        if (level == ResourceStrings.Get(-1226153783)) return LogLevel.Attention;
        return LogLevel.Routine;
    }

    /// <summary>
    /// Fetches only page 1 with a page size of 5000, so this returns at most 5000 customers. Each
    /// record gets its 1-based position as its sequence number. The user number is fetched once and
    /// passed to every mapping.
    /// </summary>
    public async Task<List<CustomerInfo>> GetCustomersAsync(string keyword)
    {
        var page = await LocalShopClient.Default
            .GetCustomerPageAsync(keyword, null, false, 1, 5000)
            .ConfigureAwait(false);
        var userNo = await LocalShopClient.Default.GetUserNoAsync().ConfigureAwait(false);
        var list = new List<CustomerInfo>();
        // Null Records give an empty list rather than null.
        if (page.Records != null)
        {
            for (int i = 0; i < page.Records.Count; i++)
            {
                list.Add(CustomerMapping.ToCustomerInfo(page.Records[i], i + 1, userNo));
            }
        }
        return list;
    }

    public async Task<CustomerInfo> GetCustomerDetailAsync(string customerId)
    {
        var c = await LocalShopClient.Default.GetCustomerAsync(customerId).ConfigureAwait(false);
        var userNo = await LocalShopClient.Default.GetUserNoAsync().ConfigureAwait(false);
        // Uses sequence number 0 because a single customer has no position in a list. A customer
        // the client does not return gives null.
        return c != null ? CustomerMapping.ToCustomerInfo(c, 0, userNo) : null;
    }

    /// <summary>
    /// Requests one page of up to 5000 orders for this customer and parses only the list-level
    /// fields through ParseOrder. Orders beyond that first page are not fetched.
    /// </summary>
    public async Task<List<OrderModel>> GetCustomerOrdersByIdAsync(string customerId)
    {
        var page = await LocalShopClient.Default
            .GetOrderPageAsync(new OrderPageRequest
            {
                CustomerIds = new[] { customerId },
                PageSize = 5000
            })
            .ConfigureAwait(false);
        var list = new List<OrderModel>();
        if (page.Records != null)
        {
            foreach (var j in page.Records) list.Add(ParseOrder(j));
        }
        return list;
    }

    /// <summary>
    /// Pages through every order of the customer and parses each one with ParseOrderDetail. For
    /// 12000 orders, pages 1 and 2 return 5000 each and page 3 returns 2000, which is short, so the
    /// loop stops after three requests.
    /// </summary>
    public async Task<List<OrderModel>> GetCustomerOrdersAsync(string customerId)
    {
        var result = new List<OrderModel>();
        const int pageSize = 5000;
        int page = 1;
        while (true)
        {
            var data = await LocalShopClient.Default
                .GetOrderPageAsync(new OrderPageRequest
                {
                    CustomerIds = new[] { customerId },
                    PageSize = pageSize,
                    CurrentPage = page
                })
                .ConfigureAwait(false);
            if (data.Records != null)
            {
                foreach (var j in data.Records) result.Add(ParseOrderDetail(j));
            }
            // The loop stops on null Records or a short page. When the total is an exact multiple
            // of 5000, one more request returns an empty page before the loop ends.
            if (data.Records == null || data.Records.Count < pageSize) break;
            page++;
        }
        return result;
    }

    // ====== 搜索 ======

    public async Task<List<Customer>> SearchCustomersAsync(string keyword)
    {
        // Returns at most 20 matches. No user number is passed to the mapping here, unlike
        // GetCustomersAsync.
        var page = await LocalShopClient.Default
            .GetCustomerPageAsync(keyword, null, false, 1, 20)
            .ConfigureAwait(false);
        var list = new List<Customer>();
        if (page.Records != null)
        {
            for (int i = 0; i < page.Records.Count; i++)
            {
                // Id is the 1-based position in this result, not the stored customer id.
                var info = CustomerMapping.ToCustomerInfo(page.Records[i], i + 1);
                var phone = info.PhoneList != null && info.PhoneList.Count > 0 ? info.PhoneList[0] : null;
                // The first phone in the list is the one shown. Its full number is preferred and
                // the plain Number is used when PhoneFull is null.
                var phoneNumber = phone != null ? (phone.PhoneFull ?? phone.Number) : null;
                list.Add(new Customer
                {
                    Id = i + 1,
                    Name = info.Name,
                    Nickname = info.Nickname,
                    Gender = info.Gender,
                    Group = info.Group,
                    SourceDetail = info.SourceDetail,
                    Remark = info.Remark,
                    Mark = info.Remark,
                    Phone = phoneNumber,
                    Debt = info.Debt,
                    Credit = info.Credit,
                    CreditAmount = info.CreditAmount,
                    LatestOrderTime = info.LatestOrderTime
                });
            }
        }
        return list;
    }

    /// <summary>
    /// The list holds one customer or none, taken from a single phone lookup. Unlike search
    /// results, Id comes from the mapped customer.
    /// </summary>
    public async Task<List<Customer>> FindCustomersByPhoneAsync(string phone)
    {
        var c = await LocalShopClient.Default.GetCustomerByPhoneAsync(phone).ConfigureAwait(false);
        var list = new List<Customer>();
        if (c != null)
        {
            var info = CustomerMapping.ToCustomerInfo(c);
            var primary = info.PhoneList != null && info.PhoneList.Count > 0 ? info.PhoneList[0] : null;
            var phoneNumber = primary != null ? (primary.PhoneFull ?? primary.Number) : null;
            list.Add(new Customer
            {
                Id = info.Id,
                Name = info.Name,
                Group = info.Group,
                SourceDetail = info.SourceDetail,
                Remark = info.Remark,
                Mark = info.Remark,
                Phone = phoneNumber
            });
        }
        return list;
    }

    public async Task<Customer> GetCustomerByIdAsync(string customerId)
    {
        // Goes through GetCustomerDetailAsync, so the user number is fetched too. Phone is left
        // unset on the result.
        var info = await GetCustomerDetailAsync(customerId).ConfigureAwait(false);
        return info != null
            ? new Customer { Id = info.Id, Name = info.Name, Group = info.Group, SourceDetail = info.SourceDetail, Remark = info.Remark, Mark = info.Remark }
            : null;
    }

    private async Task<CustomerInfo> LoadCustomerInfoAsync(string customerId)
    {
        // Only passes the call on to GetCustomerDetailAsync and adds no logic of its own.
        return await GetCustomerDetailAsync(customerId).ConfigureAwait(false);
    }

    // ====== 新建 / 编辑客户 ======

    public async Task<Customer> CreateCustomerAsync(Customer customer)
    {
        // Gives the new customer the first returned member as its sales member, or id 0 when the
        // member list is null or empty.
        var members = await LocalShopClient.Default.GetMembersAsync().ConfigureAwait(false);
        var saleMemberId = members != null && members.Count > 0 ? members[0].MemberId : 0;
        var detail = await LocalShopClient.Default.CreateCustomerAsync(customer, saleMemberId).ConfigureAwait(false);
        // A null reply from the client becomes null here instead of an exception.
        if (detail == null) return null;
        var info = CustomerMapping.ToCustomerInfo(detail);
        var phone = info.PhoneList != null && info.PhoneList.Count > 0 ? info.PhoneList[0] : null;
        return new Customer
        {
            Id = info.Id,
            Name = info.Name,
            Group = info.Group,
            SourceDetail = info.SourceDetail,
            Remark = info.Remark,
            Mark = info.Remark,
            Phone = phone != null ? (phone.PhoneFull ?? phone.Number) : null
        };
    }

    public async Task<Customer> UpdateCustomerAsync(Customer customer)
    {
        // Returns the customer as the client sends it back after the update, not the object passed
        // in. Phone is chosen by the same first-phone rule used in search.
        var detail = await LocalShopClient.Default.UpdateCustomerAsync(customer).ConfigureAwait(false);
        if (detail == null) return null;
        var info = CustomerMapping.ToCustomerInfo(detail);
        var phone = info.PhoneList != null && info.PhoneList.Count > 0 ? info.PhoneList[0] : null;
        return new Customer
        {
            Id = info.Id,
            Name = info.Name,
            Group = info.Group,
            SourceDetail = info.SourceDetail,
            Remark = info.Remark,
            Mark = info.Remark,
            Phone = phone != null ? (phone.PhoneFull ?? phone.Number) : null
        };
    }

    // ====== 客户标签 ======

    public Task<List<CustomerTag>> GetCustomerTagsAsync()
    {
        return LoadCustomerTagsAsync();
    }

    private async Task<List<CustomerTag>> LoadCustomerTagsAsync()
    {
        // A null tag list from the client is treated as empty, so the result is never null.
        var list = await LocalShopClient.Default.GetCustomerTagsAsync().ConfigureAwait(false) ?? new List<JObject>();
        var result = new List<CustomerTag>();
        foreach (var j in list) result.Add(j.ToCustomerTag());
        return result;
    }

    public Task SetCustomerFavoriteAsync(string customerId, bool isFavorite)
        => LocalShopClient.Default.SetCustomerFavoriteAsync(customerId, isFavorite);

    public Task SetCustomerTagsAsync(string customerId, List<string> tagIds)
        => LocalShopClient.Default.SetCustomerTagsAsync(customerId, tagIds);

    public Task UpsertCustomerTagAsync(CustomerTag tag)
        => LocalShopClient.Default.UpsertCustomerTagAsync(tag);

    public Task<int> DeleteCustomerTagAsync(string tagId)
        => LocalShopClient.Default.DeleteCustomerTagAsync(tagId);

    public Task SetCustomerTagActiveAsync(string tagId, bool isActive)
        => LocalShopClient.Default.SetCustomerTagActiveAsync(tagId, isActive);

    public Task SortCustomerTagsAsync(List<(string tagId, int newPosition)> updates)
        => LocalShopClient.Default.SortCustomerTagsAsync(updates);

    // ====== 电话号码 ======

    public async Task<CustomerPhone> AddCustomerPhoneAsync(string customerId, string phone, string label, bool isDefault)
    {
        var row = await LocalShopClient.Default.CreateCustomerPhoneAsync(customerId, phone, label, isDefault).ConfigureAwait(false);
        // A null row from the client becomes a null phone instead of a failed mapping.
        return row?.ToCustomerPhone();
    }

    public async Task<CustomerPhone> UpdateCustomerPhoneAsync(string customerId, string phoneId, string phone, string label, bool isDefault)
    {
        var row = await LocalShopClient.Default.UpdateCustomerPhoneAsync(customerId, phoneId, phone, label, isDefault).ConfigureAwait(false);
        return row?.ToCustomerPhone();
    }

    public Task DeleteCustomerPhoneAsync(string customerId, string phoneId)
        => LocalShopClient.Default.DeleteCustomerPhoneAsync(customerId, phoneId);

    public Task<string> RevealPhoneAsync(string customerId, int phoneId)
        => LocalShopClient.Default.RevealPhoneAsync(customerId, phoneId);

    public async Task<string> RevealOrderPhoneAsync(string orderNoOrId)
    {
        // Resolves the argument to an order first and sends the resolved OrderNo to the client,
        // not the raw argument. An unknown value raises ApplicationException with the input in its
        // message.
        var order = await ResolveOrderNoAsync(orderNoOrId).ConfigureAwait(false);
        if (order == null) throw new ApplicationException("订单不存在: " + orderNoOrId);
        return await LocalShopClient.Default.RevealOrderCustomerPhoneAsync(order.OrderNo).ConfigureAwait(false);
    }

    // ====== 地址簿 ======

    public async Task<CustomerAddress> AddCustomerAddressAsync(string customerId, string label, string detail, bool isPrimary)
    {
        // Returns the client's address object unchanged, with no mapping step.
        return await LocalShopClient.Default.CreateCustomerAddressAsync(customerId, label, detail, isPrimary).ConfigureAwait(false);
    }
}
