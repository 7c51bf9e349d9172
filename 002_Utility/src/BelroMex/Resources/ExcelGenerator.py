"""ExcelGenerator: the script resource that ExcelExport and ExcelAttribute.ExportToExcel run to make .xlsx files.

create_excel(csv, formats) returns the bytes of a workbook whose sheet holds the CSV's header row and rows;
save_to_excel(csv, output_file, formats) writes the same workbook to a file. Numbers become numbers, and
formats gives each column's number format ('' for none). Uses openpyxl (Debian's python3-openpyxl).
"""
import csv as csv_reader
import io
import math

from openpyxl import Workbook


def to_value(text):
    if text == "":
        return None
    for convert in (int, float):
        try:
            value = convert(text)
            if math.isfinite(value):
                return value
        except ValueError:
            pass
    return text


def make_workbook(csv, formats):
    workbook = Workbook()
    sheet = workbook.active
    for index, row in enumerate(csv_reader.reader(io.StringIO(str(csv)))):
        sheet.append(row if index == 0 else [to_value(cell) for cell in row])
    for column, number_format in enumerate(list(formats or []), start=1):
        if number_format:
            for (cell,) in sheet.iter_rows(min_row=2, min_col=column, max_col=column):
                cell.number_format = str(number_format)
    return workbook


def create_excel(csv, formats):
    output = io.BytesIO()
    make_workbook(csv, formats).save(output)
    return output.getvalue()


def save_to_excel(csv, output_file, formats):
    make_workbook(csv, formats).save(str(output_file))
