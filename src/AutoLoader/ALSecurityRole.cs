/*
 * Names the two sides of a secured link: server as 0 and client as 1.
 */
using AutoLoader;

namespace AutoLoader {
	public enum ALSecurityRole {
		ALSecurityRoleServer		= 0,
		ALSecurityRoleClient		= 1
	}
}
