// Namespaces that the files name in their using lines and that hold no class of this program.
namespace psa100dump { }
namespace psa102dumpagent.Dumpers { }
namespace psadumpagent.Features.DnsZones { }
namespace psadumpagent.PhostingDump { }
namespace psadumpagent.parameters { }
namespace psadumpagent.Utills { }
namespace psadumpagent.SQL.DataParser { }
namespace psadumpagent.Dumpers { }
namespace psa9dumpagent.PSADBDataParser { }
namespace psa110dumpagent.dataparser { }
namespace psabackupcommon.Pem { }
namespace psadumpschema.urls_dump_cmd { }
namespace psadumpschema.restore_cmd { }
namespace psa111dumpagent.Features.PhpHandlers { }
