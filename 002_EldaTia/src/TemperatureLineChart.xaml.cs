/*
 * Turns CPU and GPU temperature arrays into path markup of the form "M x,y x,y ...", and parses it
 * into the Data of the two chart paths. Points are spread evenly across 401 units starting at x=5.
 * Y is inverted so that hotter readings sit higher. An empty input array is replaced by a
 * 120-element zero array.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EldaTia
{
    /// <summary>
    /// TemperatureLineChart.xaml 的交互逻辑
    /// </summary>
    public partial class TemperatureLineChart : UserControl
    {
        public TemperatureLineChart()
        {
            InitializeComponent();
        }

        #region 定义变量

        float[] cputemperatur = new float[120];//定义一个float变量储存CPU温度

        float[] gputemperatur = new float[120];//定义一个float变量储存GPU温度
        #endregion

        #region  绘制CPU和GPU曲线图
        public void reDrawing(float[] cpu, float[] gpu)
        {
            string CPUstart = cpu.Count() == 0 ? PaintGraph(cputemperatur) : PaintGraph(cpu);
            CPUGraph.Data = Geometry.Parse(CPUstart);

            string GPUstart = gpu.Count() == 0 ? PaintGraph(gputemperatur) : PaintGraph(gpu);
            GPUGraph.Data = Geometry.Parse(GPUstart);
        }

        private String PaintGraph(float[] temperatures)
        {
            int numX = 0;
            int numY = 0;
            int index = 0;
            float rangeX = 401;
            float rangeY = 1.75f;

            StringBuilder graph = new StringBuilder();

            graph.Append("M");
            if (temperatures.Count() > 1)
            {
                // The first and last samples span the full width. For example, 120 samples give a
                // step of 401/119, about 3.37, so index 119 lands near x=406. A single sample
                // keeps 401 but sits at x=5.
                rangeX = 401f / (temperatures.Count() - 1);
            }
            foreach (float temp in temperatures)
            {
                if (temp >= 0 && temp <= 120)//当温度值在0~120范围内时，输出曲线
                {
                    // This maps 0..120 degrees onto 210..0. For example, 60 degrees gives
                    // (int)(1.75*60)=105. Readings above 120 pin to 0 and readings below 0 pin to
                    // 210.
                    numY = (int)(rangeY * (120 - temp));
                }
                else if (temp > 120)
                {
                    numY = 0;
                }
                else
                {
                    numY = 210;
                }
                numX = 5 + (int)(index * rangeX);
                ++index;

                graph.Append(String.Format(" {0},{1}", numX, numY));
            }

            return graph.ToString();
        }
        #endregion
    }
}
