namespace EldaTia
{
    /// <summary>Tells that a driver needs a restart or a manual install to finish.</summary>
    public class DriverError : NotServe
    {
        public DriverError()
        {
            message.Text = "驱动尚未安装完成：请重新启动电脑，或在打开的文件夹中手动安装";
        }
    }
}
