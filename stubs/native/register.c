/* Stand-in for the IEV957M1 and IEQRM1 issuer drivers' COM registration: built as
   libIEV957M1.so and libIEQRM1.so, DllRegisterServer reports success. */
int DllRegisterServer(void)
{
    return 0;
}
