/*
 * Identifies Visual C++ redistributable packages by release and architecture. The values run 0 to
 * 15 in declaration order, x86 before x64 for each release.
 */
namespace RedistributableChecker
{
    /// <summary>
    /// Values are implicit, so inserting or reordering members shifts every number after the
    /// change.
    /// </summary>
    public enum RedistributablePackageVersion : int
    {
        /*  0 */        VC2005x86,
        /*  1 */        VC2005x64,
        /*  2 */        VC2008x86,
        /*  3 */        VC2008x64,
        /*  4 */        VC2010x86,
        /*  5 */        VC2010x64,
        /*  6 */        VC2012x86,
        /*  7 */        VC2012x64,
        /*  8 */        VC2013x86,
        /*  9 */        VC2013x64,
        /* 10 */        VC2015x86,
        /* 11 */        VC2015x64,
        /* 12 */        VC2017x86,
        /* 13 */        VC2017x64,
        /* 14 */        VC2015to2019x86,
        /* 15 */        VC2015to2019x64
    }
}
