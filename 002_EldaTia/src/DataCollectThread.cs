using System;
using System.Collections.Generic;
using System.IO;

namespace EldaTia
{
    public delegate void CollectDoneCb();

    /// <summary>
    /// The start-up collection, run on its own thread: recognises the device, fetches the model's
    /// reference values and picture, then calls back.
    /// </summary>
    public class DataCollectThread
    {
        private CollectDoneCb collectDone;

        public DataCollectThread(CollectDoneCb collectDone)
        {
            this.collectDone = collectDone;
        }

        public void threadProc()
        {
            try
            {
                HardwareInfoCollect.Instance.recognizeDevice();
                if (HardwareInfoCollect.isMULCANDevice)
                {
                    string model = HardwareInfoCollect.getModel();
                    List<string> info = HardwareInfoCollect.Instance.getPCSimpleInfo();
                    UserDataAPI.Instance.getModelPref(model, info[2], info[3]);
                    if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, model + ".png")))
                    {
                        UserDataAPI.Instance.downloadAndSaveModelImg(model);
                    }
                }
            }
            catch
            {
                // The callback removes the loading popup, so it comes even when collecting failed.
                // An abort (the window closing) is raised again at the end of this block: no callback.
            }
            collectDone();
        }
    }
}
