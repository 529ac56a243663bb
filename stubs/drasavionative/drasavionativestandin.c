/*
 * Stand-in for DrasaVioNative.dll, the product's native library that the Active Directory store's
 * Melvator.DrasaVio.Interop.DrasaVioNative imports: SetHooks hooks ADSI so that its LDAP calls
 * go straight into wldap32 (the CustomLdapSource setting), UnsetHooks removes the hooks.
 * Under Mono, System.DirectoryServices already speaks LDAP itself (Novell.Directory.Ldap), so
 * there is nothing to redirect: the stand-in keeps the hooks' install count, as each
 * configuration that sets them unsets them on Dispose.
 *
 * Build: gcc -shared -fPIC -O2 -o libdrasavionativestandin.so drasavionativestandin.c
 * Mono maps DrasaVioNative.dll to it with <dllmap dll="i:DrasaVioNative.dll" target="libdrasavionativestandin.so"/>.
 */
static int installed;

void SetHooks(void)
{
    __sync_add_and_fetch(&installed, 1);
}

void UnsetHooks(void)
{
    __sync_sub_and_fetch(&installed, 1);
}
