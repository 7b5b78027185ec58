/*
 * Exercises DriverAccess against a live EC driver; each test opens the device, sends its requests
 * and closes it again. One test reads words from three fixed registers. Another flashes two pages
 * between writes of 0xA5 to registers 0xF2 and 0xF3 and reads them back. The third expects page
 * calls to fail without those writes.
 */
using System;
using MS4AppECUpdater;
using Xunit;

public class DriverAccessTests
{
    [Fact]
    public void ReadsVersionChipAndCompatibility()
    {
        DriverAccess ec = new DriverAccess();
        Assert.True(ec.OpenDriver());
        Assert.True(ec.ReadEcWord(0x90, out UInt16 version));
        Assert.Equal(0x0101, version);
        Assert.True(ec.ReadEcWord(0xAC, out UInt16 chipID));
        Assert.Equal(0, chipID & 0xFF);
        Assert.True(ec.ReadEcWord(0xAD, out UInt16 compatibility));
        Assert.Equal(1, compatibility);
        ec.CloseDriver();
    }

    [Fact]
    public void FlashesPagesAndReadsThemBack()
    {
        // The pages differ at every index so that a mix-up shows: second runs 255, 252, … down to
        // 255 − 189 = 66 at i = 63.
        byte[] first = new byte[64];
        byte[] second = new byte[64];
        for (int i = 0; i < 64; i++)
        {
            first[i] = (byte)i;
            second[i] = (byte)(255 - 3 * i);
        }
        DriverAccess ec = new DriverAccess();
        Assert.True(ec.OpenDriver());
        Assert.True(ec.WriteEcWord(0xF2, 0xA5));
        Assert.True(ec.EraseApplication(6144));
        Assert.True(ec.WritePage(6144, first, 64));
        // 6208 is 6144 + 64, the page right after the first one.
        Assert.True(ec.WritePage(6208, second, 64));
        Assert.True(ec.SelectPage(6144));
        Assert.True(ec.ReadPage(6144, out byte[] data, 64));
        Assert.Equal(first, data);
        Assert.True(ec.ReadPage(6208, out data, 64));
        Assert.Equal(second, data);
        Assert.True(ec.EraseRow(6144));
        // Erasing the row at 6144 must also blank the page at 6208, so the row spans at least both
        // pages.
        Assert.True(ec.ReadPage(6208, out data, 64));
        Assert.All(data, b => Assert.Equal(0xFF, b));
        Assert.True(ec.WriteEcWord(0xF3, 0xA5));
        ec.CloseDriver();
    }

    [Fact]
    public void RefusesFlashCallsOutsideUpdateMode()
    {
        DriverAccess ec = new DriverAccess();
        Assert.True(ec.OpenDriver());
        Assert.False(ec.WritePage(6144, new byte[64], 64));
        Assert.False(ec.ReadPage(6144, out byte[] data, 64));
        // ReadPage allocates the array before it sends the request, so the array holds 64 bytes
        // even though the request failed.
        Assert.Equal(64, data.Length);
        ec.CloseDriver();
    }
}
