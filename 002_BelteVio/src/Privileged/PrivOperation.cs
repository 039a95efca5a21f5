using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BelteVio.Privileged
{
	public delegate Task<PrivResponse> PrivOperation(IReadOnlyDictionary<string,string> args, CancellationToken ct);
}
