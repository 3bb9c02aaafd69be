/*
 * Bit-flag option sets, one enum per kind of record, plus a plain two-value enum for invoice log
 * entries. Each [Flags] member is a distinct power of two, so options combine with bitwise OR
 * without overlap. For example, ActiveAccounts | InactiveAccounts is 2 | 4 = 6, and HasFlag still
 * finds each part. In every enum that has SkipOwnDataSync, it is the highest bit.
 */
using System;

namespace ElbeDor.Connector.Dalveren3
{
    [Flags]
    public enum AccountGetOptions
    {
        InternalAccounts = 1,
        ActiveAccounts = 2,
        InactiveAccounts = 4,
        WithAccountGroupMembers = 8,
        WithBillingAddress = 16,
        WithVisitingAddress = 32,
        EmailAddress = 64,
        Fax = 128,
        MobilePhone = 256,
        Phone = 512,
        IsNotInternal = 1024,
        IsCustomer = 2048,
        IsProspect = 4096,
        IsInactive = 8192,
        /// <summary>
        /// SkipOwnDataSync is the top bit here, so all fifteen account options together make 32767.
        /// </summary>
        SkipOwnDataSync = 16384
    }

    [Flags]
    public enum AccountGroupGetOptions
    {
        RootAccounts = 1,
        WithMembers = 2
    }

    [Flags]
    public enum BusinessUnitGetOptions
    {
        NoLimit = 1,
        IsInactive = 2,
        MappedToDepartment = 4,
        SkipOwnDataSync = 8
    }

    [Flags]
    public enum CaseGetOptions
    {
        HasCaseNumber = 1,
        NotExplicitlyClosed = 2,
        NoInternalCases = 4,
        ExcludeIfProjectNumberExists = 8,
        OnlyInternalCases = 16,
        IsOpen = 32,
        IsClosed = 64,
        SalesOnly = 128,
        SkipOwnDataSync = 256
    }

    [Flags]
    public enum ProductGetOptions
    {
        NotDeleted = 1,
        OnlyActive = 2,
        IsInactive = 4,
        MappedToArticle = 8,
        SkipOwnDataSync = 16
    }

    [Flags]
    public enum ProductCategoryGetOptions
    {
        NotDeleted = 1,
        IsInactive = 2,
        MappedToArtType = 4,
        SkipOwnDataSync = 8
    }

    [Flags]
    public enum UserGetOptions
    {
        NotDeleted = 1,
        IsInactive = 2,
        MappedToEmployee = 4,
        SkipOwnDataSync = 8
    }

    [Flags]
    public enum InvoiceGetOptions
    {
        /// <summary>
        /// None = 0 names the empty set. The other flags enums have no zero member, so their
        /// default value, 0, prints as a bare number.
        /// </summary>
        None = 0,
        MaterialSubCases = 1
    }

    /// <summary>
    /// This is not a flags enum. Implicit numbering makes Note 0 and Payment 1, so Note is the
    /// default value.
    /// </summary>
    public enum InvoiceLogEntryContext
    {
        Note,
        Payment
    }
}
