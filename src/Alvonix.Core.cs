/*
 * Builds a read-only snapshot of a Windows machine's virtualization support, IOMMU clues, kernel
 * DMA protection, Secure Boot, memory-locking privilege and present PCI devices, then renders it
 * as a text report. Engine.Capture creates a Snapshot, fills its Check list and device list
 * through WMI, the registry and the P/Invoke helpers in Native, and wraps each probe in its own
 * try so one failure becomes an "unable to confirm" check or an Errors line rather than aborting.
 * The kernel DMA check starts as a placeholder that Engine.CaptureDma later rewrites in place from
 * msinfo32 output, so CaptureDma needs a snapshot produced by Capture. Report reads the finished
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
namespace Alvonix
{
 /// <summary>
 /// Tone is set to "good", "warn" or the default "neutral" by the code here.
 /// </summary>
 public class Check{public string Name{get;set;} public string Value{get;set;} public string Evidence{get;set;} public string Tone{get;set;} public Check(string n,string v,string e,string t="neutral"){Name=n;Value=v;Evidence=e;Tone=t;}}
 public class Device{
  public string Name{get;set;} public string InstanceId{get;set;} public string Bdf{get;set;} public string Current{get;set;} public string Maximum{get;set;} public string State{get;set;} public string Location{get;set;} public string Paths{get;set;} public string Parent{get;set;} public uint Problem{get;set;} public uint Status{get;set;} public string HardwareIds{get;set;}
  /// <summary>
  /// Expects the three-part "rate-code · GT/s · width" text built by Native.Speed and drops the
  /// middle part, e.g. "Gen3 · 8 GT/s · ×4" becomes "Gen3  ×4". Any other shape, such as the
  /// two-part "速度编码 9 · ×4", is returned unchanged, and null or empty gives the not-provided
  /// marker.
  /// </summary>
  private static string LinkMain(string s){if(string.IsNullOrEmpty(s))return "未提供";var p=s.Split('·').Select(x=>x.Trim()).ToArray();return p.Length==3?p[0]+"  "+p[2]:s;}
  /// <summary>
  /// Returns only the middle GT/s part, and only when there are exactly three parts; otherwise it
  /// returns an empty string.
  /// </summary>
  private static string LinkRate(string s){if(string.IsNullOrEmpty(s))return "";var p=s.Split('·').Select(x=>x.Trim()).ToArray();return p.Length==3?p[1]:"";}
  public string CurrentMain{get{return LinkMain(Current);}}
  public string MaximumMain{get{return LinkMain(Maximum);}}
  public string CurrentRate{get{return LinkRate(Current);}}
  public string MaximumRate{get{return LinkRate(Maximum);}}
  /// <summary>
  /// String concatenation turns null fields into empty text, so this never throws on a partly
  /// filled device.
  /// </summary>
  public string SearchText{get{return Name+" "+InstanceId+" "+Bdf+" "+HardwareIds;}}
 }
 public class Snapshot{
  public string Cpu{get;set;} public string Os{get;set;} public string Captured{get;set;} public bool Admin{get;set;}
  /// <summary>
  /// These start as empty lists; Capture replaces Devices wholesale and only appends to Checks and
  /// Errors.
  /// </summary>
  public List<Check> Checks=new List<Check>();public List<Device> Devices=new List<Device>();public List<string>Errors=new List<string>();
  public string Msinfo{get;set;}
  /// <summary>
  /// Writes the header, then every check with its evidence, then every device with its DevNode
  /// status as eight hex digits, then the collected errors, a fixed limitations note and the raw
  /// msinfo32 text, or a placeholder while Msinfo is still null.
  /// </summary>
  public string Report(){var b=new System.Text.StringBuilder(); b.AppendLine("ALVONIX 环境检测工具 · 桌面重设计版 2.2").AppendLine("真实只读检测 / 重建版本，非原厂发布").AppendLine("时间："+Captured).AppendLine("处理器："+Cpu).AppendLine("系统："+Os).AppendLine("管理员："+Admin).AppendLine();foreach(var c in Checks){b.AppendLine(c.Name+"："+c.Value).AppendLine("依据："+c.Evidence).AppendLine();}b.AppendLine("PCI / PCIe 当前在场设备："+Devices.Count);foreach(var d in Devices){b.AppendLine("\n"+d.Name+" | "+d.Bdf+" | "+d.State).AppendLine("实例 ID："+d.InstanceId).AppendLine("硬件 ID："+d.HardwareIds).AppendLine("当前链路："+d.Current+" / 最大链路："+d.Maximum).AppendLine("位置："+d.Location).AppendLine("位置路径："+d.Paths).AppendLine("上级设备："+d.Parent);b.AppendLine("DevNode 状态：0x"+d.Status.ToString("X8")+" / 问题代码："+d.Problem);} b.AppendLine("\n查询错误与限制："); foreach(var e in Errors)b.AppendLine(e); b.AppendLine("Windows 未提供的字段保持未知；ACPI 表存在不等于 IOMMU 已启用；不写 PCI 配置空间，不加载驱动，不更改安全设置。"); b.AppendLine("\n系统信息原始摘要：").AppendLine(Msinfo??"未获取"); return b.ToString();}
 }
 public static class Engine{
  /// <summary>
  /// Reflects only the current process token's Administrator role membership.
  /// </summary>
  public static bool IsAdmin(){return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);}
  /// <summary>
  /// Returns the property of the first instance the query yields, or "" when there is none;
  /// Convert.ToString also maps a null property to "". Query exceptions propagate to the caller's
  /// try.
  /// </summary>
  static string Wmi(string cls,string prop){using(var s=new ManagementObjectSearcher("SELECT "+prop+" FROM "+cls))foreach(ManagementObject o in s.Get())return Convert.ToString(o[prop]);return "";}
  public static Snapshot Capture(){
   // Defaults are set first, so if WMI fails the CPU keeps its placeholder and the OS keeps the
   // Environment.OSVersion text.
   var s=new Snapshot{Captured=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"China Standard Time").ToString("yyyy-MM-dd HH:mm:ss")+" (UTC+08:00)",Admin=IsAdmin(),Cpu="处理器信息未提供",Os=Environment.OSVersion.ToString()};
   // If the processor query succeeds but the OS query throws, Cpu keeps the WMI name while Os
   // keeps its default.
   try{s.Cpu=Wmi("Win32_Processor","Name").Trim();s.Os=Wmi("Win32_OperatingSystem","Caption");}catch(Exception e){s.Errors.Add("WMI："+e.Message);}
   // The vendor comes only from a case-insensitive substring of the CPU name; if neither substring
   // matches, both vendor checks report "unable to confirm".
   bool amd=s.Cpu.IndexOf("AMD",StringComparison.OrdinalIgnoreCase)>=0,intel=s.Cpu.IndexOf("Intel",StringComparison.OrdinalIgnoreCase)>=0;string support="无法确认",fw="无法确认",ev="";
   // WMI booleans arrive as "True"/"False" strings. Support is chosen in order:
   // VMMonitorModeExtensions true, then HypervisorPresent true, then "not reported". Firmware
   // counts as enabled if either the WMI flag or processor feature 21 is set. The same evidence
   // string is shared by the next three checks.
   try{var m=Wmi("Win32_Processor","VMMonitorModeExtensions");var enabled=Wmi("Win32_Processor","VirtualizationFirmwareEnabled");var hv=Wmi("Win32_ComputerSystem","HypervisorPresent");support=m=="True"?"支持":hv=="True"?"Hypervisor 运行中":"系统未报告支持";fw=enabled=="True"||Native.IsProcessorFeaturePresent(21)?"已启用":hv=="True"?"Hypervisor 运行中":"未报告启用";ev="WMI VMMonitorModeExtensions="+m+"；VirtualizationFirmwareEnabled="+enabled+"；HypervisorPresent="+hv+"；PF_VIRT_FIRMWARE_ENABLED="+Native.IsProcessorFeaturePresent(21)+"。Hypervisor 存在时，不以特性位为 false 推断固件关闭。";}catch(Exception e){ev="查询失败："+e.Message;s.Errors.Add(ev);}
   // Only the matching vendor's check shows the support value, and it is "good" only when support
   // was reported directly.
   s.Checks.Add(new Check("AMD SVM / AMD-V",amd?support:intel?"不适用":"无法确认",ev,amd&&support=="支持"?"good":"neutral"));
   s.Checks.Add(new Check("Intel VMX / VT-x",intel?support:amd?"不适用":"无法确认",ev,intel&&support=="支持"?"good":"neutral"));
   s.Checks.Add(new Check("虚拟化固件状态",fw,ev,fw=="已启用"?"good":"neutral"));
   // The value is fixed at "cannot confirm enabled" whatever the ACPI scan finds; the table names
   // only go into the evidence.
   try{s.Checks.Add(new Check("IOMMU / VT-d","无法确认启用",Native.AcpiEvidence()+"。ACPI DMAR/IVRS 只能作为能力线索，不能据此确认启用状态。"));}
   catch(Exception e){s.Checks.Add(new Check("IOMMU / VT-d","无法确认",e.Message));}
   // This exact name is what CaptureDma looks up with First, so both strings must stay identical.
   s.Checks.Add(new Check("内核 DMA 保护","后台检测中","等待 msinfo32 系统摘要；超时或缺失时保持无法确认。"));
   // A null value yields "unable to confirm"; otherwise 1 means enabled and any other number means
   // off, which gets the "warn" tone.
   try{var b=Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State","UEFISecureBootEnabled",null);var se=b==null?"无法确认":Convert.ToInt32(b)==1?"已启用":"已关闭";s.Checks.Add(new Check("Secure Boot / 安全启动",se,@"注册表 HKLM\SYSTEM\CurrentControlSet\Control\SecureBoot\State\UEFISecureBootEnabled="+(b??"未提供"),se=="已启用"?"good":se=="已关闭"?"warn":"neutral"));}catch(Exception e){s.Checks.Add(new Check("Secure Boot / 安全启动","无法确认",e.Message));}
   // The fallback names match the names TokenCheck and PolicyCheck use, so the list shows one
   // entry per probe either way.
   try{s.Checks.Add(Native.TokenCheck());}catch(Exception e){s.Checks.Add(new Check("当前进程令牌","无法确认",e.Message));}
   try{s.Checks.Add(Native.PolicyCheck());}catch(Exception e){s.Checks.Add(new Check("本地安全策略","无法确认",e.Message));}
   // On failure Devices stays the empty list and the report shows a count of zero.
   try{s.Devices=Native.Devices();}catch(Exception e){s.Errors.Add("PCI 枚举失败："+e.Message);}
   return s;
  }
  /// <summary>
  /// Blocks for up to 45 seconds while msinfo32 runs, then completes the placeholder check that
  /// Capture added.
  /// </summary>
  public static void CaptureDma(Snapshot s){
   var dir=Path.Combine(Path.GetTempPath(),"desktop-runtime");string path=null;
   try{
    // A GUID file name keeps concurrent runs from sharing a report file inside the temp subfolder.
    Directory.CreateDirectory(dir);path=Path.Combine(dir,"msinfo-"+Guid.NewGuid().ToString("N")+".txt");
    var p=new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"msinfo32.exe"),"/report \""+path+"\" /categories +systemsummary"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden};
    // On timeout the process is killed, with kill errors ignored, and the TimeoutException lands
    // in the catch below, which marks the check unconfirmed.
    using(var proc=System.Diagnostics.Process.Start(p)){if(!proc.WaitForExit(45000)){try{proc.Kill();}catch{} throw new TimeoutException("msinfo32 查询超过 45 秒，请稍后重试或打开系统信息核对");}}
    if(!File.Exists(path))throw new IOException("msinfo32 未生成报告");
    s.Msinfo=File.ReadAllText(path);
    // Takes the first non-empty line that carries the English label or one of the Chinese label
    // spellings.
    var line=s.Msinfo.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(l=>l.IndexOf("Kernel DMA Protection",StringComparison.OrdinalIgnoreCase)>=0||l.Contains("内核 DMA 保护")||l.Contains("内核DMA保护")||l.Contains("核心 DMA 保護"));
    var check=s.Checks.First(x=>x.Name=="内核 DMA 保护");
    // The value is the text after the last tab, or the whole trimmed line. For example "Kernel DMA
    // Protection\tOff" gives "Off", mapped to "已关闭" with the "warn" tone. On/启用-style words map to
    // "已启用" with "good", and any other text is kept verbatim with "neutral".
    if(line==null){check.Value="无法确认";check.Evidence="msinfo32 摘要未找到内核 DMA 保护字段；请打开系统信息核对。";}
    else{var raw=line.Contains("\t")?line.Substring(line.LastIndexOf('\t')+1).Trim():line.Trim();check.Value=raw.Equals("On",StringComparison.OrdinalIgnoreCase)||raw=="启用"||raw=="开启"||raw=="已启用"?"已启用":raw.Equals("Off",StringComparison.OrdinalIgnoreCase)||raw=="关闭"||raw=="已关闭"||raw=="禁用"?"已关闭":raw;check.Tone=check.Value=="已启用"?"good":check.Value=="已关闭"?"warn":"neutral";check.Evidence="msinfo32 /report /categories +systemsummary\n"+line;}
   }catch(Exception e){var check=s.Checks.First(x=>x.Name=="内核 DMA 保护");check.Value="无法确认";check.Evidence=e.Message;s.Errors.Add("内核 DMA 保护："+e.Message);}
   finally{try{if(path!=null&&File.Exists(path))File.Delete(path);}catch{}}
  }
 }
 /// <summary>
 /// Wraps the SetupAPI, cfgmgr32, firmware table, token and LSA calls. Every public method here
 /// only reads state and releases the handles or memory it opens in finally blocks.
 /// </summary>
 public static class Native{
  [DllImport("setupapi.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern IntPtr SetupDiGetClassDevs(IntPtr cls,string enumerator,IntPtr hwnd,uint flags);
  [DllImport("setupapi.dll",SetLastError=true)]static extern bool SetupDiEnumDeviceInfo(IntPtr set,uint index,ref DevInfo info);
  [DllImport("setupapi.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set,ref DevInfo info,uint prop,out uint type,byte[]data,uint size,out uint needed);
  [DllImport("setupapi.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool SetupDiGetDeviceProperty(IntPtr set,ref DevInfo info,ref PropKey key,out uint type,byte[]data,uint size,out uint needed,uint flags);
  [DllImport("setupapi.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool SetupDiGetDeviceInstanceId(IntPtr set,ref DevInfo info,System.Text.StringBuilder id,int size,out int needed);
  [DllImport("setupapi.dll")]static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
  [DllImport("cfgmgr32.dll")]static extern uint CM_Get_DevNode_Status(out uint status,out uint problem,uint inst,uint flags);
  [DllImport("cfgmgr32.dll")]static extern uint CM_Get_Parent(out uint parent,uint inst,uint flags);
  [DllImport("cfgmgr32.dll",CharSet=CharSet.Unicode)]static extern uint CM_Get_Device_ID(uint inst,System.Text.StringBuilder id,int size,uint flags);
  [DllImport("kernel32.dll")]public static extern bool IsProcessorFeaturePresent(uint feature);
  [DllImport("kernel32.dll",SetLastError=true)]static extern uint GetSystemFirmwareTable(uint provider,uint table,byte[] data,uint size);
  [DllImport("kernel32.dll",SetLastError=true)]static extern uint EnumSystemFirmwareTables(uint provider,byte[] data,uint size);
  [DllImport("advapi32.dll",SetLastError=true)]static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token);
  [DllImport("kernel32.dll")]static extern IntPtr GetCurrentProcess();
  [DllImport("kernel32.dll")]static extern bool CloseHandle(IntPtr handle);
  [DllImport("advapi32.dll",SetLastError=true)]static extern bool GetTokenInformation(IntPtr token,int cls,IntPtr data,int size,out int needed);
  [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool LookupPrivilegeValue(string system,string name,out Luid luid);
  [DllImport("advapi32.dll")]static extern uint LsaOpenPolicy(IntPtr system,ref LsaAttrs attrs,uint access,out IntPtr handle);
  [DllImport("advapi32.dll")]static extern uint LsaEnumerateAccountRights(IntPtr policy,byte[] sid,out IntPtr rights,out uint count);
  [DllImport("advapi32.dll")]static extern uint LsaClose(IntPtr policy);
  [DllImport("advapi32.dll")]static extern uint LsaFreeMemory(IntPtr ptr);
  [DllImport("advapi32.dll")]static extern uint LsaNtStatusToWinError(uint status);
  /// <summary>
  /// A device property key: the format GUID plus a property id, laid out as the native call
  /// expects.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]struct PropKey{public Guid fmtid;public uint pid;public PropKey(string g,uint p){fmtid=new Guid(g);pid=p;}}
  /// <summary>
  /// cbSize must hold the struct size before each enumeration call, as Devices sets it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]struct DevInfo{public uint cbSize;public Guid ClassGuid;public uint DevInst;public IntPtr Reserved;}
  [StructLayout(LayoutKind.Sequential)]struct LsaAttrs{public uint Length;public IntPtr Root,ObjectName;public uint Attributes;public IntPtr SD,Qos;}
  [StructLayout(LayoutKind.Sequential)]struct LsaString{public ushort Length,MaximumLength;public IntPtr Buffer;}
  [StructLayout(LayoutKind.Sequential)]struct Luid{public uint Low;public int High;}
  /// <summary>
  /// Uses a fixed 32 KB buffer and returns exactly the bytes written, or null when the call fails,
  /// which includes properties larger than the buffer.
  /// </summary>
  static byte[] Reg(IntPtr set,ref DevInfo i,uint p){uint t,n;var b=new byte[32768];return SetupDiGetDeviceRegistryProperty(set,ref i,p,out t,b,(uint)b.Length,out n)?b.Take((int)n).ToArray():null;}
  /// <summary>
  /// Decodes UTF-16, trims trailing NULs and turns inner NULs into newlines, so a multi-string
  /// lists one entry per line.
  /// </summary>
  static string Text(byte[] b){return b==null?"未提供":System.Text.Encoding.Unicode.GetString(b).TrimEnd('\0').Replace("\0","\n");}
  /// <summary>
  /// Reads the first four bytes as a uint and returns null for missing or shorter data.
  /// </summary>
  static uint? Num(byte[] b){return b!=null&&b.Length>=4?BitConverter.ToUInt32(b,0):(uint?)null;}
  /// <summary>
  /// Reads property p from that fixed property GUID into a 16-byte buffer and accepts it only when
  /// at least four bytes came back.
  /// </summary>
  static uint? Link(IntPtr set,ref DevInfo i,uint p){var k=new PropKey("{3AB22E31-8264-4B4E-9AF5-A8D2D8E33E62}",p);uint t,n;var b=new byte[16];return SetupDiGetDeviceProperty(set,ref i,ref k,out t,b,16,out n,0)&&n>=4?Num(b):(uint?)null;}
  /// <summary>
  /// The speed code indexes the rate table, e.g. speed 3 with width 4 gives "Gen3 · 8 GT/s · ×4". A
  /// code of 0 or a missing code gives "速率未提供", a code of 8 or more is shown raw, and both missing
  /// gives "未提供".
  /// </summary>
  static string Speed(uint? speed,uint? width){if(!speed.HasValue&&!width.HasValue)return "未提供";string[]rates={"","2.5","5","8","16","32","64","128"};string rate=speed.HasValue&&speed.Value>0?(speed.Value<rates.Length?"Gen"+speed+" · "+rates[speed.Value]+" GT/s":"速度编码 "+speed):"速率未提供";return rate+" · "+(width.HasValue&&width.Value>0?"×"+width:"宽度未提供");}
  /// <summary>
  /// Walks the device set by index until error 259 ends the loop; any other enumeration error
  /// throws. The instance id and DevNode status are read per device, and the status call's return
  /// code later decides whether State can be trusted.
  /// </summary>
  public static List<Device> Devices(){var list=new List<Device>();var set=SetupDiGetClassDevs(IntPtr.Zero,"PCI",IntPtr.Zero,0x06);if(set==new IntPtr(-1))throw new System.ComponentModel.Win32Exception();try{for(uint idx=0;;idx++){var info=new DevInfo{cbSize=(uint)Marshal.SizeOf(typeof(DevInfo))};if(!SetupDiEnumDeviceInfo(set,idx,ref info)){var e=Marshal.GetLastWin32Error();if(e==259)break;throw new System.ComponentModel.Win32Exception(e);}var id=new System.Text.StringBuilder(4096);int n;SetupDiGetDeviceInstanceId(set,ref info,id,id.Capacity,out n);uint st,pr;var cr=CM_Get_DevNode_Status(out st,out pr,info.DevInst,0);
// BDF text uses the bus as two hex digits, the address's high word as the device in hex and its
// low word as the function in decimal. For example bus 3 with address 0x00020001 gives "03:02.1".
// The name falls back to a second property, and the parent id stays unprovided if either cfgmgr32
// call fails.
var bus=Num(Reg(set,ref info,0x15));var address=Num(Reg(set,ref info,0x1C));var bdf=bus.HasValue&&address.HasValue?bus.Value.ToString("X2")+":"+((address.Value>>16).ToString("X2"))+"."+(address.Value&0xFFFF):"未提供";var name=Text(Reg(set,ref info,0x0C));if(name=="未提供")name=Text(Reg(set,ref info,0x00));uint parent;string parentId="未提供";if(CM_Get_Parent(out parent,info.DevInst,0)==0){var pb=new System.Text.StringBuilder(4096);if(CM_Get_Device_ID(parent,pb,pb.Capacity,0)==0)parentId=pb.ToString();}list.Add(new Device{Name=name,InstanceId=id.ToString(),Bdf=bdf,
          Current=Speed(Link(set,ref info,9),Link(set,ref info,10)),Maximum=Speed(Link(set,ref info,11),Link(set,ref info,12)),
          State=cr!=0?"状态未提供":pr!=0?"问题代码 "+pr:(st&0x08)!=0?"已启动":"已枚举",Status=st,Problem=pr,Location=Text(Reg(set,ref info,0x0D)),Paths=Text(Reg(set,ref info,0x23)),HardwareIds=Text(Reg(set,ref info,0x01)),Parent=parentId});}}
    finally{SetupDiDestroyDeviceInfoList(set);}return list.OrderBy(d=>d.Bdf).ThenBy(d=>d.Name).ToList();}
  /// <summary>
  /// The first call with no buffer returns the needed size. The directory is a run of 4-byte ASCII
  /// signatures, which are scanned in steps of four, so only whole entries are compared against
  /// DMAR and IVRS.
  /// </summary>
  public static string AcpiEvidence(){const uint ACPI=0x41435049;uint total=EnumSystemFirmwareTables(ACPI,null,0);if(total==0)return "系统未提供 ACPI 表目录（Win32="+Marshal.GetLastWin32Error()+"）";var data=new byte[total];if(EnumSystemFirmwareTables(ACPI,data,total)==0)return "ACPI 表目录读取失败";var found=new List<string>();for(var i=0;i+4<=data.Length;i+=4){var t=System.Text.Encoding.ASCII.GetString(data,i,4);if(t=="DMAR"||t=="IVRS")found.Add(t);}return found.Count>0?"ACPI 表目录存在："+string.Join(", ",found):"可读取 ACPI 表目录，未找到 DMAR / IVRS";}
  /// <summary>
  /// The first GetTokenInformation call only sizes the buffer. The result is a count followed by
  /// 12-byte entries: LUID low, LUID high and attributes. Each entry is compared with the LUID of
  /// SeLockMemoryPrivilege, and the attribute bit 2 decides between the held-and-enabled and
  /// held-only results.
  /// </summary>
  public static Check TokenCheck(){IntPtr tok;if(!OpenProcessToken(GetCurrentProcess(),0x0008,out tok))throw new System.ComponentModel.Win32Exception();try{int n;GetTokenInformation(tok,3,IntPtr.Zero,0,out n);var p=Marshal.AllocHGlobal(n);try{if(!GetTokenInformation(tok,3,p,n,out n))throw new System.ComponentModel.Win32Exception();Luid luid;if(!LookupPrivilegeValue(null,"SeLockMemoryPrivilege",out luid))throw new System.ComponentModel.Win32Exception();int c=Marshal.ReadInt32(p);for(int i=0;i<c;i++){var b=IntPtr.Add(p,4+i*12);uint low=(uint)Marshal.ReadInt32(b);var high=Marshal.ReadInt32(b,4);var attr=(uint)Marshal.ReadInt32(b,8);if(low==luid.Low&&high==luid.High)return new Check("当前进程令牌",(attr&2)!=0?"已持有 · 已启用":"已持有 · 未启用","GetTokenInformation(TokenPrivileges)；SeLockMemoryPrivilege attributes=0x"+attr.ToString("X")+"。未调用 AdjustTokenPrivileges。","good");}return new Check("当前进程令牌","未持有","当前进程 TokenPrivileges 中没有 SeLockMemoryPrivilege。","warn");}
    finally{Marshal.FreeHGlobal(p);}}finally{CloseHandle(tok);}}
  /// <summary>
  /// Checks the user SID and then each token group SID, returning on the first one whose rights
  /// include SeLockMemoryPrivilege. Status 0xC0000034 counts as simply no rights, while any other
  /// non-zero status marks the result incomplete. LSA string lengths are in bytes, hence the
  /// division by two.
  /// </summary>
  public static Check PolicyCheck(){var attrs=new LsaAttrs{Length=(uint)Marshal.SizeOf(typeof(LsaAttrs))};IntPtr policy;var st=LsaOpenPolicy(IntPtr.Zero,ref attrs,0x00000800,out policy);if(st!=0)throw new System.ComponentModel.Win32Exception((int)LsaNtStatusToWinError(st));try{var id=WindowsIdentity.GetCurrent();var candidates=new List<SecurityIdentifier>{id.User};if(id.Groups!=null)foreach(IdentityReference g in id.Groups)candidates.Add((SecurityIdentifier)g);bool anyQueryFailed=false;foreach(var sid in candidates){var bytes=new byte[sid.BinaryLength];sid.GetBinaryForm(bytes,0);IntPtr rights;uint count;var rightsState=LsaEnumerateAccountRights(policy,bytes,out rights,out count);if(rightsState!=0){if(rightsState!=0xC0000034)anyQueryFailed=true;continue;}try{for(int i=0;i<count;i++){var item=(LsaString)Marshal.PtrToStructure(IntPtr.Add(rights,i*Marshal.SizeOf(typeof(LsaString))),typeof(LsaString));if(Marshal.PtrToStringUni(item.Buffer,item.Length/2)=="SeLockMemoryPrivilege")return new Check("本地安全策略","当前账户已配置","LsaEnumerateAccountRights；当前用户或其组匹配 SeLockMemoryPrivilege；SID="+sid.Value+"。策略更改后需重新登录。","good");}}finally{LsaFreeMemory(rights);}}return new Check("本地安全策略",anyQueryFailed?"无法完整确认":"未找到匹配授权","按当前用户及令牌组 SID 查询 SeLockMemoryPrivilege；"+(anyQueryFailed?"部分 SID 查询失败。":"没有找到授权，策略更改后需重新登录。"),anyQueryFailed?"neutral":"warn");}finally{LsaClose(policy);}}
 }
}
