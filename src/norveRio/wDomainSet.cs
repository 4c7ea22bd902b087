/*
 * Holds a shuffled list of domain names plus a cursor, so that callers can rotate through them
 * starting from the one used last. The constructor trims the names, drops blank ones, shuffles the
 * rest in random order and picks a random starting index. A plain string converts implicitly to a
 * set of one domain.
 */
namespace norveRio {
	using System;
	using System.Linq;
	using System.Text;
	using System.Threading.Tasks;

	public class wDomainSet {
		public string[] domains;
		public int lastIndex;
		public string lastDomain => this.domains[this.lastIndex];

		public static implicit operator wDomainSet(string domain) {
			return new wDomainSet(domain);
		}

		public wDomainSet(params string[] domains) {
			var random = new Random();
			this.domains = domains.Select(i => i.Trim()).Where(i => i.Length > 0).OrderBy(i => random.Next()).ToArray();
			// When no names remain, Next(0) returns 0.
			this.lastIndex = random.Next(this.domains.Length);
		}

		public bool contains(string domain) {
			// The comparison ignores case.
			return this.domains.Any(i => i.Equals(domain, StringComparison.InvariantCultureIgnoreCase));
		}

		public string getNextDomain() {
			this.lastIndex = (this.lastIndex + 1) % this.domains.Length;
			return this.domains[this.lastIndex];
		}

		/// <summary>
		/// Tries each domain at most once, starting at lastIndex, and stops at the first one that
		/// returns true. lastIndex is left on that domain, or on the last one tried if all fail.
		/// For example, with 3 domains and lastIndex 1, the order is 1, 2, 0.
		/// </summary>
		public void forAnyDomain(Func<string, bool> func) {
			for (int a = this.lastIndex, b = 0; b < this.domains.Length; ++b) {
				this.lastIndex = a;
				if (func(this.domains[a])) {
					break;
				}
				a = (a + 1) % this.domains.Length;
			}
		}

		public async Task forAnyDomain(Func<string, Task<bool>> func) {
			for (int a = this.lastIndex, b = 0; b < this.domains.Length; ++b) {
				this.lastIndex = a;
				if (await func(this.domains[a])) {
					break;
				}
				a = (a + 1) % this.domains.Length;
			}
		}

		public override string ToString() {
			var b = new StringBuilder();
			for (int a = 0; a < this.domains.Length; ++a) {
				if (b.Length > 0) {
					b.Append(", ");
				}
				if (a == this.lastIndex) {
					b.Append("[" + this.domains[a] + "]");
				} else {
					b.Append(this.domains[a]);
				}
			}
			return b.ToString();
		}
	}
}
