/*
 * Reads every client database name from the portal except '_Def'. For each client, it finds
 * samples with orders still in status 'O' and no matching order in the xLab database, then deletes
 * those sample rows. One proxy serves every query and delete. The two
 * progress bars follow the client loop and the sample loop. Any exception stops the run and leaves
 * the completion label hidden.
 */
using MySqlClient;
using System;
using System.Windows.Forms;
using prineTia.Framework;

namespace CleanPortalCollections {
    public partial class PortalCollectionsClean : Form {

        public PortalCollectionsClean() {
            InitializeComponent();
        }

        private void btn_Proceed_Click(object sender, EventArgs e) {

            try {

                using (var proxy = new MySqlClientProxy()) {

                    string sql = @"
SELECT
db_name
FROM `portal`.`clients`
WHERE db_name != '_Def'
";

                    var clientTbl = proxy.DtQuery(sql);
                    pb_Clients.Minimum = 0;
                    pb_Clients.Maximum = clientTbl.Rows.Count;
                    pb_Clients.Value = 0;
                    foreach (System.Data.DataRow r in clientTbl.Rows) {
                        // Wraps the name in backticks and doubles any backtick inside, so it can
                        // be spliced into the SQL as an identifier; a name a`b becomes `a``b`.
                        var dbName = "`" + Convert.ToString(r["db_name"]).Replace("`", "``") + "`";

                        pb_Clients.Value += 1;

                        // The left joins to xLab plus the IS NULL test keep only samples with no
                        // xLab order, and grouping by sample_rn gives one row per sample, so a
                        // patient with two such samples appears twice.
                        sql = string.Format(@"
SELECT
    p.`patient_id`,
    p.`patient_mrn` AS `patient_rn`,
    s.`visit_id`,
    s.`visit_rn` AS `visit_rn`,
    s.`sid` AS `sample_id`,
    s.`sample_id` AS `sample_rn`,
    p.`patient_dob`,
    p.`patient_sex`,
    v.`room`,
    v.`ward`,
    CONCAT(
        CASE WHEN p.`patient_lname` IS NOT NULL THEN p.`patient_lname` ELSE '' END, ', ', 
        CASE WHEN p.`patient_fname` IS NOT NULL THEN p.`patient_fname` ELSE '' END,
        CASE WHEN p.`patient_initial` IS NOT NULL THEN CONCAT(' ', p.`patient_initial`) ELSE '' END)
    AS `patient_fullname`,
    s.`dtcollected` AS `dt_collected`,
    (CASE o.`status`
        WHEN 'O' THEN 'Ordered'
        WHEN 'C' THEN 'Collected'
        WHEN 'V' THEN 'Verified'
        WHEN 'D' THEN 'Deleted'
        ELSE o.`status`
    END) AS `status`,
    GROUP_CONCAT(ts.`ts_code` SEPARATOR ', ') AS `collect_pending`
FROM {0}.`orders` o
LEFT JOIN {1}.`sample` s ON s.`sid` = o.`sample_sid`
LEFT JOIN {2}.`patient` p ON p.`patient_id` = s.`patient_id`
INNER JOIN {3}.`systests` ts ON ts.`ts_id` = o.`test`
INNER JOIN {4}.`visit` v ON v.`idx` = s.`visit_id`
LEFT JOIN `xLab`.`samples` xs ON xs.s_accno = s.`sample_id`
LEFT JOIN `xLab`.`orders` xo ON xo.o_sid = xs.s_id
WHERE 1=1
    AND o.`status` = 'O'
    AND xo.o_sid IS NULL
GROUP BY `sample_rn`
ORDER BY patient_fullname ASC", dbName, dbName, dbName, dbName, dbName);

                        var sampleTbl = proxy.DtQuery(sql);
                        pb_Samples.Minimum = 0;
                        // Value rises before each row is handled, so it reaches Maximum on the
                        // last row; with no rows Maximum is 0 and the loop is skipped.
                        pb_Samples.Maximum = sampleTbl.Rows.Count;
                        pb_Samples.Value = 0;
                        foreach(System.Data.DataRow sr in sampleTbl.Rows) {
                            pb_Samples.Value += 1;
                            // Deletes only the pending sample row, matched by its sid.
                            sql = string.Format(@"
DELETE FROM {0}.sample
WHERE
    sid = {1}", dbName, sr.ToInt("sample_id", true));
                            proxy.Delete(sql);
                        }                        
                    }


                }

            }
            catch (Exception ex) {
                MessageBox.Show("An exception has occured: " + ex.Message);
                return;
            }

            lbl_ProcessComplete.Visible = true;
        }
    }
}
