using System.Xml.Linq;

namespace DaldaRia.Core.Setup;

public sealed record TaskDefinition(string Name, string Description, string Arguments, string Schedule,
                                    TimeSpan TimeLimit, bool NeedsPassword, Func<DateTime, XElement[]> Triggers);
