// Namespaces the scripts import that hold nothing of their own yet. Declared here so the
// imports resolve; types that belong in them go into them as they are written.
namespace TELVOVIO.AI { }
namespace TELVOVIO.Progression { }
namespace TELVOVIO.Progression.Live { }
namespace UI { }
