using System.Windows;
using System.Windows.Controls;
using Proc_Data;

namespace ProcUI
{
    /// <summary>
    /// Modal options dialog for triangle chain finding; the public properties are only set when OK
    /// passes validation, otherwise they keep their defaults of false and zero.
    /// </summary>
    public class TriangleChainOptionsDialog : Window
    {
        public bool TriangleBinningEnabled { get; private set; }
        public double BinSize { get; private set; }
        public bool CheckAdjacentBins { get; private set; }
        public double AngleSimilarityThreshold { get; private set; }
        public int MinChainLength { get; private set; }

        private CheckBox binningCheckBox;
        private TextBox binSizeTextBox;
        private CheckBox adjacentBinsCheckBox;
        private TextBox angleSimilarityTextBox;
        private TextBox minChainLengthTextBox;

        #region 事件处理方法
        private void BinningCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            UpdateControlStates();
        }

        private void BinningCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateControlStates();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // 重置为默认值
            binningCheckBox.IsChecked = true;
            // Defaults: bin size 5.0, angle threshold 0.85, minimum chain length 2, binning and
            // neighbour checks on.
            binSizeTextBox.Text = "5.0";
            adjacentBinsCheckBox.IsChecked = true;
            angleSimilarityTextBox.Text = "0.85";
            minChainLengthTextBox.Text = "2";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // 添加验证
            if (!ValidateInputs())
            {
                return; // 如果验证失败，不继续
            }

            // 保存设置
            TriangleBinningEnabled = binningCheckBox.IsChecked ?? false;
            // Parse cannot throw here because ValidateInputs just ran TryParse on the same text
            // with the same culture.
            BinSize = double.Parse(binSizeTextBox.Text);
            CheckAdjacentBins = adjacentBinsCheckBox.IsChecked ?? false;
            AngleSimilarityThreshold = double.Parse(angleSimilarityTextBox.Text);
            MinChainLength = int.Parse(minChainLengthTextBox.Text);

            this.DialogResult = true;
        }
        #endregion

        #region 辅助方法
        private void UpdateControlStates()
        {
            // 勾选后启用相关参数，取消后禁用
            bool enabled = binningCheckBox.IsChecked ?? false;
            // Bin size and neighbour checks only matter with binning on, so they are disabled with
            // it; their values are still read on OK.
            binSizeTextBox.IsEnabled = enabled;
            adjacentBinsCheckBox.IsEnabled = enabled;
        }

        // 输入验证方法
        private bool ValidateInputs()
        {
            double binSize;
            // Zero is rejected as well as negatives, so BinSize is always positive.
            if (!double.TryParse(binSizeTextBox.Text, out binSize) || binSize <= 0)
            {
                MessageBox.Show("单元格尺寸必须是正数", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
                binSizeTextBox.Focus();
                return false;
            }

            double angleSim;
            // Both ends are inclusive, so 0 and 1 are accepted; 0.85 passes.
            if (!double.TryParse(angleSimilarityTextBox.Text, out angleSim) || angleSim < 0 || angleSim > 1)
            {
                MessageBox.Show("角度相似性阈值必须在0到1之间", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
                angleSimilarityTextBox.Focus();
                return false;
            }

            int minLength;
            // A length of 1 is the smallest allowed value, so 1 passes and 0 is rejected.
            if (!int.TryParse(minChainLengthTextBox.Text, out minLength) || minLength < 1)
            {
                MessageBox.Show("最小链长度必须是大于或等于1的整数", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
                minChainLengthTextBox.Focus();
                return false;
            }
            return true;
        }
        #endregion
    }
}
