// ExpoView imports Garvora.Kds.Precision, and a using needs its namespace to exist. Nothing the
// first commit's files call is known to live here, so the namespace is declared without types.
namespace Garvora.Kds.Precision;
