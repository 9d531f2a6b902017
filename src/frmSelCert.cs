/*
 * Lets the user pick one certificate from a sorted, filterable list and reports the choice through
 * CertificadoSeleccionado. The constructor loads the list; when none are available it stores the
 * sentinel VACIO, and the Load handler then disposes the form. Aceptar stores the selected entry
 * and Cancelar stores an empty string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace sRedCdo
{
    public partial class frmSelCert : Form
    {
        private List<string> certificados;
        private string certificado = "";

        public frmSelCert ()
        {
            InitializeComponent();

            certificados = Utils.ObtenerCertificadosValidosIE();

            if ( certificados.Count > 0 )
            {
                certificados.Sort();

                this.lstCertificados.DataSource = certificados;
                this.lstCertificados.SelectedIndex = 0;
                this.lstCertificados.Focus();
            }
            else
            {
                certificado = "VACIO";
            }
        }

        private void btnAceptar_Click ( object sender, EventArgs e )
        {
            // With a plain string list bound, SelectedValue is the string itself; it is null when
            // the filter has left the list empty.
            this.certificado = (string) this.lstCertificados.SelectedValue;
        }

        private void btnCancelar_Click ( object sender, EventArgs e )
        {
            this.certificado = "";
        }

        private void lstCertificados_MouseDoubleClick ( object sender, MouseEventArgs e )
        {
            // Double-clicking stores the selection exactly as Aceptar does.
            this.btnAceptar_Click ( sender, e );
        }

        public string CertificadoSeleccionado
        {
            get { return certificado; }
        }

        public bool GuardarCertificado
        {
            get { return chkGuardarCert.Checked; }
        }

        private void txtFiltrar_KeyUp ( object sender, KeyEventArgs e )
        {
            lstCertificados.BeginUpdate ();

            List<string> filteredList;

            if ( string.IsNullOrWhiteSpace ( txtFiltrar.Text ) )
            {
                filteredList = certificados;
            }
            else
            {
                // Uses a case-insensitive substring match over the full list, e.g. abc matches
                // XABCY; blank filter text restores every entry.
                filteredList = certificados.Where ( s => s.IndexOf ( txtFiltrar.Text, StringComparison.OrdinalIgnoreCase ) >= 0 ).ToList ();
            }
            lstCertificados.DataSource = filteredList;

            this.lstCertificados.EndUpdate ();
        }

        private void frmSelCert_Load ( object sender, EventArgs e )
        {
            if (certificado == "VACIO")
            {
                Dispose();
            }
        }
    }
}
