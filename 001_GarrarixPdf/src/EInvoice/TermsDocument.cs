/*
 * Each record binds a key to a getter and a setter that takes a T and a value and returns a T; one
 * holds text, the other string lists.
 */
using System.Collections.Generic;

namespace Garrarix.Pdf.EInvoice;

internal sealed record TextTerm<T>(string Key, System.Func<T, string> Get, System.Func<T, string, T> Set);

internal sealed record ListTerm<T>(string Key, System.Func<T, IReadOnlyList<string>> Get, System.Func<T, IReadOnlyList<string>, T> Set);
