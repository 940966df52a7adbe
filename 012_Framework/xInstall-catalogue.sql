-- The install catalogue (xInstall.db) for the plug-ins the build produces: one imodules row per
-- translator (module_root = its module_subtype, module_type = its device type), iparam rows for the
-- module params no code defaults, and the connectors. sqlite3 xInstall.db < xInstall-catalogue.sql
-- after xInstall.sql.
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('Passthrough', 'Instrument', 'prineTia.Translator.Passthrough.dll', 'Passthrough: forwards what arrives to its routes', 'Passthrough: forwards what arrives to its routes');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('DataServer', 'DataServer', 'prineTia.Translator.DataServer.dll', 'Link to the remote data server', 'Link to the remote data server');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('Qualigen', 'Instrument', 'prineTia.Translator.Qualigen.dll', 'Qualigen', 'Qualigen');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('ServerTunnel', 'Tunnel', 'prineTia.Translator.ServerTunnel.dll', 'Tunnel from another engine (server end)', 'Tunnel from another engine (server end)');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('ClientTunnel', 'Tunnel', 'prineTia.Translator.ClientTunnel.dll', 'Tunnel to another engine (client end)', 'Tunnel to another engine (client end)');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('LabPakResultsIn', 'InBoundResults', 'prineTia.Translator.LabPakResultsIn.dll', 'LabPak HL7 results in', 'LabPak HL7 results in');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('LabPakOrdersOut', 'OutBoundOrders', 'prineTia.Translator.LabPakOrdersOut.dll', 'LabPak HL7 orders out', 'LabPak HL7 orders out');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('ShimadzuCSV', 'Instrument', 'prineTia.Translator.ShimadzuCSV.dll', 'ShimadzuCSV', 'ShimadzuCSV');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('CD1800', 'Instrument', 'prineTia.Translator.CD1800.dll', 'CD1800', 'CD1800');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('MiniCap', 'Instrument', 'prineTia.Translator.MiniCap.dll', 'MiniCap', 'MiniCap');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('SelectUrine', 'Instrument', 'prineTia.Translator.SelectUrine.dll', 'SelectUrine', 'SelectUrine');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('McUrine120', 'Instrument', 'prineTia.Translator.McUrine120.dll', 'McUrine120', 'McUrine120');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('Abacus', 'Instrument', 'prineTia.Translator.Abacus.dll', 'Abacus', 'Abacus');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('Emerald', 'Instrument', 'prineTia.Translator.Emerald.dll', 'Emerald', 'Emerald');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('API3000', 'Instrument', 'prineTia.Translator.API3000.dll', 'API3000', 'API3000');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('Excell22', 'Instrument', 'prineTia.Translator.Excell22.dll', 'Excell22', 'Excell22');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('Obvelio', 'Instrument', 'prineTia.Translator.Obvelio.dll', 'Obvelio', 'Obvelio');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('BioRadD10', 'Instrument', 'prineTia.Translator.BioRadD10.dll', 'BioRadD10', 'BioRadD10');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('Pentra60', 'Instrument', 'prineTia.Translator.Pentra60.dll', 'Pentra60', 'Pentra60');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('DSX', 'Instrument', 'prineTia.Translator.DSX.dll', 'DSX', 'DSX');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('Architect', 'Instrument', 'prineTia.Translator.Architect.dll', 'Architect', 'Architect');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('GenericASTM', 'Instrument', 'prineTia.Translator.GenericASTM.dll', 'GenericASTM', 'GenericASTM');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('Liasys330', 'Instrument', 'prineTia.Translator.Liasys330.dll', 'Liasys330', 'Liasys330');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('SysmexXP', 'Instrument', 'prineTia.Translator.SysmexXP.dll', 'SysmexXP', 'SysmexXP');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('DCAVantage', 'Instrument', 'prineTia.Translator.DCAVantage.dll', 'DCAVantage', 'DCAVantage');
insert into imodules (module_root, module_type, image_name, description, module_descr) values ('AsIsASTM', 'Instrument', 'prineTia.Translator.AsIsASTM.dll', 'AsIsASTM', 'AsIsASTM');
insert into iparam values ('Excell22', 'download_type', 'sChoice', 'QueryBased|Auto|Manual|UploadOnly', 'When orders go to the instrument');
insert into iparam values ('Obvelio', 'download_type', 'sChoice', 'QueryBased|Auto|Manual|UploadOnly', 'When orders go to the instrument');
insert into iparam values ('Pentra60', 'download_type', 'sChoice', 'QueryBased|Auto|Manual|UploadOnly', 'When orders go to the instrument');
insert into iparam values ('DSX', 'download_type', 'sChoice', 'QueryBased|Auto|Manual|UploadOnly', 'When orders go to the instrument');
insert into iparam values ('Architect', 'download_type', 'sChoice', 'QueryBased|Auto|Manual|UploadOnly', 'When orders go to the instrument');
insert into iparam values ('GenericASTM', 'download_type', 'sChoice', 'QueryBased|Auto|Manual|UploadOnly', 'When orders go to the instrument');
insert into iparam values ('Liasys330', 'download_type', 'sChoice', 'QueryBased|Auto|Manual|UploadOnly', 'When orders go to the instrument');
insert into connectors values ('ServerSocket', 'ServerSocket', 'prineTia.Connector.ServerSocket.dll');
insert into connectors values ('ClientSocket', 'ClientSocket', 'prineTia.Connector.ClientSocket.dll');
insert into connectors values ('ClientSerial', 'ClientSerial', 'prineTia.Connector.ClientSerial.dll');
insert into connectors values ('ServerFileIO', 'ServerFileIO', 'prineTia.Connector.ServerFileIO.dll');
insert into connectors values ('Fax', 'ClientFax', 'prineTia.Connector.ClientFax.dll');
