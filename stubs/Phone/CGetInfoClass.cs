// Stand-in for the phone's GetInfo COM object (GetInfoComDll): the device's SYSINFO and IMSI,
// read from the device file (see Device.cs).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Microsoft.Phone.InteropServices;

namespace BRARIBEX.DeviceInfo
{
    internal class CGetInfoClass : IGetInfoInterface
    {
        public void GetDeviceInfo(out SYSINFO sInfo)
        {
            Dictionary<string, string> values = DeviceFile.Read();
            object boxedInfo = new SYSINFO();
            foreach (FieldInfo field in typeof(SYSINFO).GetFields())
            {
                string szValue;
                if (!values.TryGetValue(field.Name, out szValue))
                {
                    szValue = (field.FieldType == typeof(string)) ? "" : "0";
                }
                field.SetValue(boxedInfo, Convert.ChangeType(szValue, field.FieldType));
            }
            sInfo = (SYSINFO)boxedInfo;
        }

        public void GetMccMnc(StringBuilder psIMSI)
        {
            string szIMSI;
            if (DeviceFile.Read().TryGetValue("IMSI", out szIMSI))
            {
                psIMSI.Append(szIMSI);
            }
        }
    }
}
