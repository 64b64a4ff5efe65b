using System.Collections.Generic;
using Garrarix.Pdf.Objects;
namespace Garrarix.Pdf.Document;
/// <summary>Guards the layer-order walk: identity-visited arrays and a global item budget, so a hostile file cannot amplify into unbounded work.</summary>
internal sealed class OrderWalk {
 internal const int MaxItems = 262144;
 readonly HashSet<PdfArray> _seen = new(ReferenceEqualityComparer.Instance);
 int _items;

 internal bool Enter(PdfArray array) {
  // An array already seen, or any array once the budget is spent, is refused, so cycles and shared
  // arrays are walked once.
  if(_items >= MaxItems||!_seen.Add(array))return false;
  // The budget is charged after admission, so one large array can overshoot MaxItems, but every
  // later Enter then fails.
  _items += array.Count;
  return true;
 }
}
