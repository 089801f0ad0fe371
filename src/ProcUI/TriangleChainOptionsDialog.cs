/*
 * Options dialog for triangle chain settings in which the binning checkbox turns its dependent
 * inputs on or off and Reset refills default text. OK validates all three numeric fields, copies
 * every control value into properties and closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using Proc_Data;

namespace ProcUI
{
    public partial class TriangleChainOptionsDialog : Window
    {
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
            chkTriangleBinning.IsChecked = true;
            // The defaults are text, so they pass through the same validation as typed input when
            // OK is pressed.
            txtBinSize.Text = "5.0";
            chkCheckAdjacentBins.IsChecked = true;
            txtAngleSimilarityThreshold.Text = "0.85";
            txtMinChainLength.Text = "2";
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // 添加验证
            if (!ValidateInputs())
            {
                return; // 如果验证失败，不继续
            }

            // 保存设置
            TriangleBinningEnabled = chkTriangleBinning.IsChecked ?? false;
            // Parse cannot throw here because ValidateInputs has already run TryParse on the same
            // text.
            BinSize = double.Parse(txtBinSize.Text);
            CheckAdjacentBins = chkCheckAdjacentBins.IsChecked ?? false;
            AngleSimilarityThreshold = double.Parse(txtAngleSimilarityThreshold.Text);
            MinChainLength = int.Parse(txtMinChainLength.Text);

            // Setting DialogResult closes a dialog opened with ShowDialog, which then returns
            // true.
            this.DialogResult = true;
        }
        #endregion

        #region 辅助方法
        private void UpdateControlStates()
        {
            // 勾选后启用相关参数，取消后禁用
            bool enabled = chkTriangleBinning.IsChecked ?? false;
            // The threshold and minimum chain length stay editable whatever the checkbox state.
            txtBinSize.IsEnabled = enabled;
            chkCheckAdjacentBins.IsEnabled = enabled;
        }

        // 输入验证方法
        private bool ValidateInputs()
        {
            double binSize;
            // Bin size is checked even when binning is off, so a leftover 0 still blocks OK; each
            // failure focuses its box and stops at the first error.
            if (!double.TryParse(txtBinSize.Text, out binSize) || binSize <= 0)
            {
                MessageBox.Show("单元格尺寸必须是正数", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
                txtBinSize.Focus();
                return false;
            }

            double angleSim;
            // Both bounds are inclusive, so 0 and 1 pass while 1.2 fails.
            if (!double.TryParse(txtAngleSimilarityThreshold.Text, out angleSim) || angleSim < 0 || angleSim > 1)
            {
                MessageBox.Show("角度相似性阈值必须在0到1之间", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
                txtAngleSimilarityThreshold.Focus();
                return false;
            }

            int minLength;
            // The value must parse as an integer, so 2.5 fails, and so does 0.
            if (!int.TryParse(txtMinChainLength.Text, out minLength) || minLength < 1)
            {
                MessageBox.Show("最小链长度必须是大于或等于1的整数", "输入错误", MessageBoxButton.OK, MessageBoxImage.Error);
                txtMinChainLength.Focus();
                return false;
            }
            return true;
        }
        #endregion
    }
}
