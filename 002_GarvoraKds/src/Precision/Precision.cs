// ExpoView imports Garvora.Kds.Precision, and a using needs its namespace to exist. No type of
// this program lives here, so the namespace is declared without types.
namespace Garvora.Kds.Precision;
