/*
 * Enums for a scan's progress phase and the range of files it covers.
 */
using BribeRio.Guard.Core.Content;
using BribeRio.Guard.Core.Model;
using BribeRio.Guard.Core.Providers;

namespace BribeRio.Guard.Core.Scanning;

public enum ScanPhase { Counting, Scanning, Finishing }
public enum ScanScope { RiskFormats, AllFiles }
